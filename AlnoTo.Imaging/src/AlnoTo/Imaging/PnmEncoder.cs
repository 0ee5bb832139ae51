using System.Globalization;

namespace AlnoTo.Imaging;

/// <summary>Options for <see cref="PnmEncoder"/>.</summary>
/// <param name="Kind">The PNM format to write.</param>
/// <param name="Threshold">Pixels below this luminance (0-255) are <c>1</c> (black) in a <see cref="PnmKind.Bitmap"/> (P4) image; ignored otherwise.</param>
public sealed record PnmEncodeOptions(
    PnmKind Kind = PnmKind.Pixmap,
    int Threshold = 128);

/// <summary>Encodes RGBA images as binary PNM (Netpbm): P6 pixmaps, P5 graymaps of the pixel luminance, or P4 bitmaps thresholded on luminance.</summary>
public static class PnmEncoder
{
    public static byte[] Encode(RgbaImage image, PnmEncodeOptions? options = null)
    {
        ArgumentNullException.ThrowIfNull(image);
        PnmEncodeOptions o = options ?? new PnmEncodeOptions();
        // Any kind other than Graymap or Bitmap writes P6.
        string magic = o.Kind switch { PnmKind.Graymap => "P5", PnmKind.Bitmap => "P4", _ => "P6" };
        var header = new System.Text.StringBuilder().Append(magic).Append('\n')
            .Append(image.Width.ToString(CultureInfo.InvariantCulture)).Append(' ').Append(image.Height.ToString(CultureInfo.InvariantCulture)).Append('\n');
        // P4 has no maxval line.
        if (o.Kind != PnmKind.Bitmap) { header.Append("255\n"); }
        var bytes = new List<byte>(System.Text.Encoding.ASCII.GetBytes(header.ToString()));

        switch (o.Kind)
        {
            case PnmKind.Graymap:
                // Alpha is dropped in every format. Luminance is at most 255, so the cast keeps
                // its value.
                for (int i = 0; i < image.Width * image.Height; i++) { bytes.Add((byte)Luminance(image, i)); }
                break;
            case PnmKind.Bitmap:
                // PNM P4 packs each row independently, MSB-first, padded to a byte boundary at the end of the row.
                for (int y = 0; y < image.Height; y++)
                {
                    int b = 0, bits = 0;
                    for (int x = 0; x < image.Width; x++)
                    {
                        // A pixel is black when its luminance is below Threshold, so 0 makes every
                        // pixel white and 256 makes every pixel black.
                        int black = Luminance(image, y, x) < o.Threshold ? 1 : 0;
                        b = (b << 1) | black;
                        if (++bits == 8) { bytes.Add((byte)b); b = 0; bits = 0; }
                    }
                    // With width 10, the row's second byte holds the last 2 pixels, shifted left
                    // by 6 into the high bits.
                    if (bits > 0) { bytes.Add((byte)(b << (8-bits))); }
                }
                break;
            default:
                for (int i = 0; i < image.Width * image.Height; i++) { bytes.Add(image.Pixels[i*4]); bytes.Add(image.Pixels[i*4+1]); bytes.Add(image.Pixels[i*4+2]); }
                break;
        }
        return bytes.ToArray();
    }

    private static int Luminance(RgbaImage image, int y, int x) => Luminance(image, y * image.Width + x);

    /// <summary>Integer approximation of <c>0.299 * R + 0.587 * G + 0.114 * B</c> from pixel <paramref name="i"/>'s R/G/B bytes, with the coefficients in
    /// thousandths and a single division by 1000 at the end.</summary>
    private static int Luminance(RgbaImage image, int i)
    {
        int o = i * 4;
        var px = image.Pixels;
        // The division truncates: (200, 100, 50) gives 124200 / 1000 = 124.
        return (px[o] * 299 + px[o+1] * 587 + px[o+2] * 114) / 1000;
    }
}

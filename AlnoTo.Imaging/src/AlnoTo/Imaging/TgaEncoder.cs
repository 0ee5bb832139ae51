/*
 * Writes an RgbaImage as an uncompressed or RLE true-color TGA. Encode picks 24 or 32 bits by
 * scanning the alpha bytes and builds the 18-byte header with the top-down bit set. It then writes
 * the rows from the top, either pixel by pixel through AddPixel or as packets from PackRow.
 * TgaEncodeOptions only switches the image type between 2 and 10.
 */
namespace AlnoTo.Imaging;

/// <summary>
/// Wie TGA geschrieben wird: unkomprimiert oder mit RLE.
/// </summary>
public sealed record TgaEncodeOptions(bool RunLengthEncode = false);

/// <summary>Schreibt TGA-Bilder: unkomprimiert, oder mit RLE je Zeile.</summary>
public static class TgaEncoder
{
    /// <summary>Stellt RGBA als TGA dar. Die Ausgabe ist zeilenweise, von oben nach unten.</summary>
    public static byte[] Encode(RgbaImage image, TgaEncodeOptions? options = null)
    {
        ArgumentNullException.ThrowIfNull(image);

        var local = options ?? new TgaEncodeOptions();

        // A fully opaque image is written at 24 bits, so its alpha bytes are left out.
        bool alpha = HasTransparency(image);
        int bytesPerPixel = alpha ? 4 : 3;

        // These twelve bytes, the four dimension bytes, the depth byte and the descriptor make up
        // the 18-byte header.
        var file = new List<byte>
        {
            0,                                  // length of the identification field
            0,                                  // no color map
            (byte)(local.RunLengthEncode ? 10 : 2),
            0, 0, 0, 0, 0,                      // empty color map spec
            0, 0, 0, 0,                         // x and y origin
        };

        AddU16(file, image.Width);
        AddU16(file, image.Height);
        file.Add((byte)(bytesPerPixel * 8));
        // The descriptor is 0x28 with alpha and 0x20 without. Because the top-down bit is set,
        // rows are written in y order with no flipping.
        file.Add((byte)(0x20 | (alpha ? 8 : 0))); // top-down plus the alpha bits

        for (int y = 0; y < image.Height; y++)
        {
            if (local.RunLengthEncode)
            {
                PackRow(file, image, y, bytesPerPixel);
            }
            else
            {
                for (int x = 0; x < image.Width; x++)
                {
                    AddPixel(file, image, y, x, bytesPerPixel);
                }
            }
        }

        return file.ToArray();
    }

    // RLE-Pakete reichen nie ueber eine Zeile hinaus.
    private static void PackRow(List<byte> file, RgbaImage image, int y, int bytesPerPixel)
    {
        int x = 0;

        while (x < image.Width)
        {
            int run = 1;

            while (run < 128 && x + run < image.Width && SamePixel(image, y, x, x + run))
            {
                run++;
            }

            if (run > 1)
            {
                // Counts of 2 to 128 give headers 0x81 to 0xFF.
                file.Add((byte)(0x80 | (run - 1)));
                AddPixel(file, image, y, x, bytesPerPixel);
                x += run;
                continue;
            }

            int raw = 1;

            while (raw < 128 && x + raw < image.Width && !SamePixel(image, y, x + raw, x + raw - 1))
            {
                raw++;
            }

            // A raw header is the count minus one, from 0 to 127, with the high bit clear.
            file.Add((byte)(raw - 1));

            for (int i = 0; i < raw; i++)
            {
                AddPixel(file, image, y, x + i, bytesPerPixel);
            }

            x += raw;
        }
    }

    // Der Alphakanal gehoert zum Pixel.
    private static bool SamePixel(RgbaImage image, int y, int x1, int x2)
    {
        // Both offsets lie in row y, and all four bytes must match.
        int first = (y * image.Width + x1) * 4;
        int second = (y * image.Width + x2) * 4;

        return image.Pixels[first] == image.Pixels[second]
            && image.Pixels[first + 1] == image.Pixels[second + 1]
            && image.Pixels[first + 2] == image.Pixels[second + 2]
            && image.Pixels[first + 3] == image.Pixels[second + 3];
    }

    /// <summary>
    /// TGA stores blue, green and red, then alpha only for 32-bit output.
    /// </summary>
    private static void AddPixel(List<byte> file, RgbaImage image, int y, int x, int bytesPerPixel)
    {
        int i = (y * image.Width + x) * 4;
        file.Add(image.Pixels[i + 2]);
        file.Add(image.Pixels[i + 1]);
        file.Add(image.Pixels[i]);

        if (bytesPerPixel == 4)
        {
            file.Add(image.Pixels[i + 3]);
        }
    }

    private static bool HasTransparency(RgbaImage image)
    {
        for (int i = 3; i < image.Pixels.Length; i += 4)
        {
            if (image.Pixels[i] != 255)
            {
                return true;
            }
        }

        return false;
    }

    /// <summary>
    /// Values are little-endian, so a width of 1000 is written as 0xE8, 0x03.
    /// </summary>
    private static void AddU16(List<byte> target, int value)
    {
        target.Add((byte)value);
        target.Add((byte)(value >> 8));
    }
}

/*
 * Writes an RgbaImage as TGA. Encode picks 24- or 32-bit output by scanning alpha, builds the
 * 18-byte header in a list, then appends each row to that same list, either literally or as RLE
 * packets from EncodeRow. WritePixel emits B,G,R(,A), and the top-left origin flag lets rows go
 * out in image order.
 */
namespace AlnoTo.Imaging;

/// <summary>
/// TGA encoder (uncompressed true-color or RLE). Output is always top-down, 32 bit when the image has transparency and 24 bit otherwise.
/// </summary>
public static class TgaEncoder
{
    /// <summary>Encodes <paramref name="image"/> (R,G,B,A, top-down) using <paramref name="options"/>.</summary>
    public static byte[] Encode(RgbaImage image, TgaEncodeOptions? options = null)
    {
        ArgumentNullException.ThrowIfNull(image);
        var opt = options ?? new TgaEncodeOptions();
        bool hasAlpha = HasTransparency(image);
        int payloadBytesPerPixel = hasAlpha ? 4 : 3;

        // These bytes are: no ID, no color map, type 10 (RLE) or 2 (raw), and zeroed color-map and
        // x/y origin fields. Width, height, depth and descriptor then complete the 18 bytes.
        var header = new List<byte>
        {
            0,
            0,
            (byte)(opt.RunLengthEncode ? 10 : 2),
            0, 0, 0, 0, 0,
            0, 0, 0, 0
        };
        PutLE16(header, image.Width);
        PutLE16(header, image.Height);
        header.Add((byte)(payloadBytesPerPixel * 8));
        // 0x20 sets the top-left origin; 8 declares eight alpha bits.
        header.Add((byte)(0x20 | (hasAlpha ? 8 : 0)));

        for (int y = 0; y < image.Height; y++)
        {
            if (opt.RunLengthEncode)
                EncodeRow(header, image, y, payloadBytesPerPixel);
            else
                for (int x = 0; x < image.Width; x++)
                    WritePixel(header, image, y, x, payloadBytesPerPixel);
        }

        return header.ToArray();
    }

    private static void EncodeRow(List<byte> dst, RgbaImage image, int y, int payloadBytesPerPixel)
    {
        int width = image.Width;
        int x = 0;
        // Packets never span rows. Five equal pixels become 0x84 plus one pixel. A raw packet
        // grows while each pixel differs from the one before it, so A,B,C,C yields raw A,B,C and
        // then a one-pixel raw C.
        while (x < width)
        {
            int run = 1;
            while (run < 128 && x + run < width && PixelsEqual(image, y, x, x + run))
                run++;
            if (run > 1)
            {
                dst.Add((byte)(0x80 | (run - 1)));
                WritePixel(dst, image, y, x, payloadBytesPerPixel);
                x += run;
            }
            else
            {
                int raw = 1;
                while (raw < 128 && x + raw < width && !PixelsEqual(image, y, x + raw, x + raw - 1))
                    raw++;
                dst.Add((byte)(raw - 1));
                for (int i = 0; i < raw; i++)
                    WritePixel(dst, image, y, x + i, payloadBytesPerPixel);
                x += raw;
            }
        }
    }

    private static bool PixelsEqual(RgbaImage image, int y, int la, int b)
    {
        int a = (y * image.Width + la) * 4;
        int p = (y * image.Width + b) * 4;
        var px = image.Pixels;
        // All four bytes are compared, alpha included; in 24-bit output every alpha is 255, so
        // equality matches what gets written.
        return px[a] == image.Pixels[p] && px[a + 1] == image.Pixels[p + 1] && px[a + 2] == image.Pixels[p + 2] && px[a + 3] == image.Pixels[p + 3];
    }

    private static void WritePixel(List<byte> dst, RgbaImage image, int y, int x, int payloadBytesPerPixel)
    {
        int i = (y * image.Width + x) * 4;
        dst.Add(image.Pixels[i + 2]);
        dst.Add(image.Pixels[i + 1]);
        dst.Add(image.Pixels[i]);
        if (payloadBytesPerPixel == 4)
            dst.Add(image.Pixels[i + 3]);
    }

    private static bool HasTransparency(RgbaImage image)
    {
        // Starting at 3 and stepping by 4 visits only alpha bytes; any value other than 255
        // selects 32-bit output.
        for (int p = 3; p < image.Pixels.Length; p += 4)
            if (image.Pixels[p] != 255)
                return true;
        return false;
    }

    private static void PutLE16(List<byte> dst, int v)
    {
        dst.Add((byte)v);
        dst.Add((byte)(v >> 8));
    }
}

/*
 * Serializes icon or cursor images into one ICO/CUR byte stream. It first checks the image count
 * and that each side is 1..256 pixels, then encodes every image into a payload, either PNG or a
 * 32-bit DIB with an AND mask. It then writes a 6-byte header, a 16-byte directory entry per image
 * and the payloads in the same order. The payloads are built before the directory because each
 * entry records its payload's length and offset.
 */
using System.Collections.Generic;
using System.Linq;

namespace AlnoTo.Imaging;

/// <summary>Encodes RGBA images into a standard .ico/.cur container. Each entry stores its
/// image as PNG or classic BMP/DIB with an AND mask for binary transparency.</summary>
public static class IcoEncoder
{
    /// <summary>Serializes the given images (largest first recommended) into .ico/.cur bytes.</summary>
    public static byte[] Encode(IReadOnlyList<IconImage> images, IcoEncodeOptions? options = null)
    {
        ArgumentNullException.ThrowIfNull(images);
        if (images.Count == 0)
            throw new ArgumentException("At least one image required.", nameof(images));
        if (images.Count > ushort.MaxValue)
            throw new ArgumentException("At most 65535 images are supported.", nameof(images));
        options ??= new IcoEncodeOptions();

        foreach (var entry in images)
        {
            ArgumentNullException.ThrowIfNull(entry);
            if (entry.Image.Width is < 1 or > 256 || entry.Image.Height is < 1 or > 256)
                throw new ArgumentException(
                    $"ICO format limits each dimension to 1..256 pixels (got {entry.Image.Width}x{entry.Image.Height}).",
                    nameof(images));
        }

        // When UsePng is unset, icons get PNG and cursors get DIB; an explicit UsePng overrides
        // this for both.
        bool usePng = options.UsePng ?? !options.Cursor;

        // Encode each entry's image payload.
        byte[][] payloads = images.Select(entry => usePng ? Encode(entry.Image) : EncodeDib(entry.Image)).ToArray();

        var result = new List<byte>();
        AddUInt16(result, 0);                         // reserved
        AddUInt16(result, (ushort)(options.Cursor ? 2 : 1)); // type
        AddUInt16(result, (ushort)images.Count);      // count

        // The first payload begins after the header and every directory entry; for 3 images that
        // is 6 + 3 * 16 = 54.
        int dataOffset = 6 + images.Count * 16;
        for (int i = 0; i < images.Count; i++)
        {
            var image = images[i].Image;
            // The width and height fields are single bytes, so 256 is stored as 0.
            result.Add((byte)(image.Width == 256 ? 0 : image.Width));   // width (0 == 256)
            result.Add((byte)(image.Height == 256 ? 0 : image.Height)); // height
            result.Add(0);                            // color count: not palettized
            result.Add(0);                            // reserved
            // In cursor files the two 16-bit fields that icons use for planes and bit depth hold
            // the hotspot instead, clamped to the ushort range.
            if (options.Cursor)
            {
                AddUInt16(result, (ushort)Math.Clamp(images[i].HotspotX, 0, 65535));
                AddUInt16(result, (ushort)Math.Clamp(images[i].HotspotY, 0, 65535));
            }
            else
            {
                AddUInt16(result, 1);                 // color planes
                AddUInt16(result, 32);                // bits per pixel
            }
            AddUInt32(result, (uint)payloads[i].Length);
            AddUInt32(result, (uint)dataOffset);
            // Each payload follows the previous one, so the offsets accumulate in list order,
            // matching the append loop below.
            dataOffset += payloads[i].Length;
        }
        foreach (var payload in payloads)
            result.AddRange(payload);

        return result.ToArray();
    }

    private static byte[] Encode(RgbaImage image)
    {
        byte[] rgba = image.ToRgbaBytes();
        int pixelCount = image.Width * image.Height;
        var rgb = new byte[pixelCount * 3];
        var alpha = new byte[pixelCount];
        // The alpha plane is passed to the PNG writer only if some pixel is not fully opaque;
        // otherwise null is passed.
        bool hasAlpha = false;
        for (int i = 0; i < pixelCount; i++)
        {
            rgb[i * 3] = rgba[i * 4];
            rgb[i * 3 + 1] = rgba[i * 4 + 1];
            rgb[i * 3 + 2] = rgba[i * 4 + 2];
            alpha[i] = rgba[i * 4 + 3];
            hasAlpha |= alpha[i] != 255;
        }
        return PngEncoder.WriteTrueColor(image.Width, image.Height, rgb, 3, hasAlpha ? alpha : null);
    }

    private static byte[] EncodeDib(RgbaImage image)
    {
        int w = image.Width, h = image.Height;
        byte[] rgba = image.ToRgbaBytes();
        int rowSize = w * 4;
        // AND mask rows are 1 bit per pixel padded to 32-bit boundaries: w=16 gives 4 bytes, w=33
        // gives 8.
        int andRowSize = ((w + 31) / 32) * 4;
        // The payload holds a 40-byte header, the BGRA pixel rows and the mask rows; at 16x16 that
        // is 40 + 1024 + 64 = 1128 bytes.
        var payload = new byte[40 + rowSize * h + andRowSize * h];

        WriteU32(payload, 0, 40);                 // biSize
        WriteU32(payload, 4, (uint)w);
        // The header height is doubled because the pixel rows and the mask are counted as one
        // stacked image.
        WriteU32(payload, 8, (uint)(h * 2));      // XOR + AND as stacked 'image'
        payload[12] = 1;                          // planes
        payload[14] = 32;                         // bpp
        WriteU32(payload, 16, 0);                 // BI_RGB
        // The image size field counts only the colour rows, not the mask.
        WriteU32(payload, 20, (uint)(rowSize * h));

        for (int y = 0; y < h; y++) // DIB rows are stored bottom-up
        {
            // Output row 0 reads the last source row, because the source is top-down.
            int srcRow = (h - 1 - y) * w * 4;
            int xorRow = 40 + y * rowSize;
            int andRow = 40 + rowSize * h + y * andRowSize;
            for (int x = 0; x < w; x++)
            {
                int s = srcRow + x * 4;
                payload[xorRow + x * 4] = rgba[s + 2];     // B
                payload[xorRow + x * 4 + 1] = rgba[s + 1]; // G
                payload[xorRow + x * 4 + 2] = rgba[s];     // R
                payload[xorRow + x * 4 + 3] = rgba[s + 3]; // A
                // Pixel x sets bit 7 - (x mod 8) of mask byte x / 8; for x=10 that is byte 1, mask
                // 0x20.
                if (rgba[s + 3] < 128) // below the alpha threshold -> transparent in the AND mask
                    payload[andRow + (x >> 3)] |= (byte)(0x80 >> (x & 7));
            }
        }
        return payload;
    }

    /// <summary>
    /// All multi-byte fields are written little-endian, low byte first.
    /// </summary>
    private static void AddUInt16(List<byte> target, ushort value)
    {
        target.Add((byte)value);
        target.Add((byte)(value >> 8));
    }
    private static void AddUInt32(List<byte> target, uint value)
    {
        for (int i = 0; i < 4; i++)
            target.Add((byte)(value >> (8 * i)));
    }
    private static void WriteU32(byte[] target, int offset, uint value)
    {
        for (int i = 0; i < 4; i++)
            target[offset + i] = (byte)(value >> (8 * i));
    }
}

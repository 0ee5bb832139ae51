/*
 * Decodes Windows ICO and CUR files. DecodeAll validates the 6-byte header, walks the 16-byte
 * directory entries, and decodes each payload as PNG or as a headerless BMP. A BMP payload gets a
 * synthetic file header and goes to BmpDecoder; below 32 bits it then takes its transparency from
 * the AND mask stored after its pixel rows. Entries with bad bounds or contents are skipped, and
 * the call fails only when none decode. Decode keeps the largest image, while DecodeAll carries
 * cursor hotspots from the directory.
 */
namespace AlnoTo.Imaging;

/// <summary>
/// Windows ICO 格式解码器。
/// </summary>
/// <remarks>
/// 一个 ICO 文件里通常打包了 16/24/32/48/64/128/256 等多种尺寸与位深。
/// 本解码器解出目录中所有可解码的图像，再取面积最大的一张。
/// 位深低于 32 的 BMP 负载没有 alpha，由 AND 遮罩补透明：遮罩位为 1 的像素透明。
/// </remarks>
public static class IcoDecoder
{
    /// <summary>
    /// 解一份 ICO，挑面积最大的一张。
    /// </summary>
    /// <exception cref="InvalidDataException">不是 ICO 文件或目录损坏。</exception>
    public static RgbaImage Decode(ReadOnlyMemory<byte> data)
    {
        var list = DecodeAll(data);
        IconImage best = list.MaxBy(x => x.Image.Width * x.Image.Height)!;
        return best.Image;
    }

    /// <summary>
    /// 判断是否为 ICO 游标 (<c>.cur</c>)，即 <c>ICONDIR.wType == 2</c>。
    /// </summary>
    public static bool IsCursor(ReadOnlyMemory<byte> data)
    {
        var b = data.Span;
        return b.Length >= 4 && b[0] == 0x00 && b[1] == 0x00 && b[2] == 0x02 && b[3] == 0x00;
    }

    /// <summary>解一份 ICO，返回目录中所有可解码的尺寸。</summary>
    /// <exception cref="InvalidDataException">不是 ICO 文件或目录损坏。</exception>
    public static IReadOnlyList<IconImage> DecodeAll(ReadOnlyMemory<byte> data)
    {
        var b = data.Span;
        // Bytes 0–1 are a reserved zero; bytes 2–3 are the little-endian type, 1 for an icon and 2
        // for a cursor.
        if (b.Length < 6
            || b[0] != 0x00 || b[1] != 0x00
            || (b[2] != 1 && b[2] != 2)
            || b[3] != 0x00)
        {
            throw new InvalidDataException("非 ICO 文件（ICONDIR 签名不匹配）。");
        }

        bool isCursor = b[2] == 2;
        // The count is little-endian, and the check requires every entry to fit in the buffer;
        // e.g. 3 entries need 6 + 48 = 54 bytes.
        int count = b[4] | (b[5] << 8);
        if (count <= 0 || 6 + count * 16 > b.Length)
        {
            throw new InvalidDataException("ICO 目录项数量无效或越界。");
        }

        var results = new List<IconImage>(count);
        for (int i = 0; i < count; i++)
        {
            int entry = 6 + (i * 16);

            // byte 4~5: 游标的 hotspot_x; byte 6~7: 游标的 hotspot_y; byte 8~11: 负载长度; byte 12~15: 负载偏移
            int byteLength = (int)ReadU32(b, entry + 8);
            int offset = (int)ReadU32(b, entry + 12);
            // An empty payload, or one lying outside the buffer, skips just this entry rather than
            // failing the file.
            if (offset < 0 || byteLength <= 0 || (long)offset + byteLength > b.Length)
            {
                continue;
            }

            // Icon entries keep hotspot 0,0; for cursors the little-endian 16-bit fields at entry
            // bytes 4 and 6 are read.
            int hotspotX = isCursor ? b[entry + 4] | (b[entry + 5] << 8) : 0;
            int hotspotY = isCursor ? b[entry + 6] | (b[entry + 7] << 8) : 0;

            try
            {
                results.Add(new IconImage(DecodeImage(data.Slice(offset, byteLength)), hotspotX, hotspotY));
            }
            catch (Exception ex) when (ex is InvalidDataException or NotSupportedException)
            {
                // 单张图损坏不影响其余尺寸，直接跳过。
            }
        }

        if (results.Count == 0)
        {
            throw new InvalidDataException("ICO 中没有可解码的图像（PNG 或 32 位 BMP）。");
        }

        return results;
    }

    /// <summary>把目录指向的负载（PNG 或裸 BMP）解成图像。</summary>
    private static RgbaImage DecodeImage(ReadOnlyMemory<byte> blob)
    {
        // PNG
        var b = blob.Span;
        if (b.Length >= 8 && b[0] == 0x89 && b[1] == 0x50 && b[2] == 0x4E && b[3] == 0x47)
        {
            return PngDecoder.Decode(blob.Span);
        }

        // 否则按裸 BMP 负载处理
        return DecodeBmpPayload(blob);
    }

    /// <summary>
    /// 解一份 ICO 内部的裸 BMP 负载：在 DIB 前补一个 14 字节文件头并把高度改为实际高度，
    /// 复用 <see cref="BmpDecoder"/> 的解码逻辑，位深低于 32 时再由 AND 遮罩打 alpha。
    /// </summary>
    private static RgbaImage DecodeBmpPayload(ReadOnlyMemory<byte> blob)
    {
        var b = blob.Span;
        if (b.Length < 40)
        {
            throw new InvalidDataException("ICO BMP 负载长度不足。");
        }

        // DIB 头的 biHeight 是 XOR 图与 AND 遮罩之和，即实际高度的 2 倍
        int width = (int)ReadU32(b, 4);
        int doubledHeight = (int)ReadU32(b, 8);
        // e.g. a stored height of 64 gives a 32-pixel image; the remaining rows belong to the AND
        // mask.
        int height = doubledHeight / 2;
        // The bit count sits at DIB offset 14, after the header size, width, height and plane
        // count.
        int bpp = b[14] | (b[15] << 8);
        if (width <= 0 || height <= 0)
        {
            throw new InvalidDataException($"ICO BMP 尺寸无效：{width}×{height}。");
        }

        // 调色板大小（超过 8 位无调色板；1/4/8 位为 biClrUsed 或 2^bpp 个 4 字节表项）
        var dibWithPalette = b.ToArray();
        var file = new byte[14 + dibWithPalette.Length];
        file[0] = (byte)'B';
        file[1] = (byte)'M';
        WriteU32(file, 2, (uint)file.Length);
        int clrUsed = (int)ReadU32(b, 32);
        // Palette entries exist only up to 8 bits; with a colour count of zero, 8 bpp gives 256
        // entries and 4 bpp gives 16.
        int paletteEntries = bpp <= 8 ? (clrUsed == 0 ? 1 << bpp : clrUsed) : 0;
        // The pixel data offset is the 14-byte file header plus the 40-byte DIB header plus 4
        // bytes per palette entry; e.g. 256 entries gives 1078.
        WriteU32(file, 10, (uint)(54 + paletteEntries * 4));
        dibWithPalette.CopyTo(file.AsSpan(14));
        // Written after the copy so it replaces the doubled height with the real one; file offset
        // 22 is DIB offset 8.
        WriteU32(file, 22, (uint)height);

        RgbaImage image = BmpDecoder.Decode(file);

        // 位深 <32：XOR 平面不含 alpha，由 AND 遮罩补透明
        if (bpp < 32)
        {
            ApplyAndMask(image, b, width, height, bpp, paletteEntries);
        }

        return image;
    }

    /// <summary>
    /// 用单色 AND 遮罩给图像打上真 alpha：遮罩位为 1 的像素透明。
    /// 遮罩行按位平铺，每行向上取整到 4 字节。数据不足时安静忽略。
    /// </summary>
    private static void ApplyAndMask(RgbaImage image, ReadOnlySpan<byte> b, int width, int height, int bpp, int paletteEntries)
    {
        if (width <= 0 || height <= 0 || bpp < 0 || paletteEntries < 0)
        {
            return;
        }

        // Rows are padded to 32 bits; e.g. width 32 at 8 bpp gives 32-byte XOR rows and 4-byte
        // mask rows.
        long xorRowBytes = ((long)width * bpp + 31) / 32 * 4;
        long maskRowBytesLong = ((long)width + 31) / 32 * 4;
        // The mask follows the 40-byte header, the palette and all XOR rows; with 256 entries and
        // 32 rows of 32 bytes it starts at 40 + 1024 + 1024 = 2088.
        long maskOffsetLong = 40L + ((long)paletteEntries * 4) + (xorRowBytes * height);
        // If the mask would run past the payload, the image keeps the alpha that BmpDecoder
        // produced.
        if (maskOffsetLong < 0 || maskOffsetLong + (maskRowBytesLong * height) > b.Length)
        {
            return;
        }

        int maskRowBytes = (int)maskRowBytesLong;
        int maskOffset = (int)maskOffsetLong;

        var rgba = image.ToRgbaBytes();
        if ((long)width * height * 4 > rgba.Length)
        {
            return;
        }

        for (int row = 0; row < height; row++)
        {
            // BMP 的行序是自底向上，故保持与 BmpDecoder 翻转逻辑一致
            int maskRow = maskOffset + ((height - 1 - row) * maskRowBytes);
            for (int x = 0; x < width; x++)
            {
                // Mask bits are read most significant first; e.g. x = 9 reads byte 1 shifted right
                // by 6.
                int bit = (b[maskRow + (x >> 3)] >> (7 - (x & 7))) & 1;
                if (bit == 1)
                {
                    // Only set bits change alpha; clear bits keep the decoded value.
                    rgba[((row * width) + x) * 4 + 3] = 0;
                }
            }
        }
    }

    /// <summary>按小端读取一个无符号 32 位整数。</summary>
    private static uint ReadU32(ReadOnlySpan<byte> b, int offset)
        => b[offset] | ((uint)b[offset + 1] << 8) | ((uint)b[offset + 2] << 16) | ((uint)b[offset + 3] << 24);

    /// <summary>把无符号 32 位整数按小端写入字节流。</summary>
    private static void WriteU32(byte[] b, int offset, uint value)
    {
        // Least significant byte first, the byte order of BMP and ICO headers.
        b[offset] = (byte)value;
        b[offset + 1] = (byte)(value >> 8);
        b[offset + 2] = (byte)(value >> 16);
        b[offset + 3] = (byte)(value >> 24);
    }
}

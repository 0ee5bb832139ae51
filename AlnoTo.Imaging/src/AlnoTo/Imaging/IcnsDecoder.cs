/*
 * Reads an ICNS container into decoded images. DecodeAll checks the icns signature and the total
 * length, then walks the length-prefixed blocks into a map from type to body. It tries each known
 * block type through one of three paths: RLE RGB planes with an optional mask, RLE ARGB planes, or
 * an embedded PNG or JPEG 2000 body. A block that fails with InvalidDataException or
 * NotSupportedException is dropped and the others still decode; the call throws only when nothing
 * decodes. Decode keeps the image with the largest width times height, and DecodePlanes and
 * DecodePlane hold the plane reading shared by both plane formats.
 */
namespace AlnoTo.Imaging;

/// <summary>
/// macOS ICNS <c>.icns</c> 格式解码器。
/// </summary>
/// <remarks>
/// 一个文件里通常打包了同一图标的多张尺寸。本解码器遍历所有内部 OSType 块，逐个解码，
/// 再由 <see cref="Decode"/> 取其中面积最大的一张供引擎渲染。
/// 经典块为 RLE 编码的 red/green/blue 三平面，可由配套的 8 位 alpha 遮罩块补回透明度；
/// ARGB 块为带 <c>ARGB</c> 头的 RLE 四平面；其余块内嵌 PNG 或 JPEG 2000
/// （后者由 <see cref="Jpeg2000ImageDecoder"/> 解码）。
/// </remarks>
public static class IcnsDecoder
{
    /// <summary>RGB 平面块表：OSType → (边长, 是否带 4 字节填充头, 配套 alpha 遮罩 OSType)。</summary>
    private static readonly Dictionary<string, (int Size, bool Padded, string Mask)> Standard = new(StringComparer.Ordinal)
    {
        ["is32"] = (16, false, "s8mk"),
        ["il32"] = (32, false, "l8mk"),
        ["ih32"] = (48, false, "h8mk"),
        ["it32"] = (128, true, "t8mk")
    };

    /// <summary>ARGB 块表：OSType → 边长。</summary>
    private static readonly Dictionary<string, int> ArgbBlocks = new()
    {
        ["ic04"] = 16,
        ["ic05"] = 32
    };

    /// <summary>内嵌 PNG 或 JPEG 2000 的块。</summary>
    private static readonly string[] EmbeddedBlocks =
    [
        "ic08", "ic09", "ic10", "ic11", "ic12", "ic13", "ic14", "icp4", "icp5", "icp6", "it32"
    ];

    /// <summary>解一份 ICNS，挑面积最大的一张。</summary>
    /// <exception cref="InvalidDataException">不是 ICNS 容器或不含可识别的图像块。</exception>
    public static RgbaImage Decode(ReadOnlyMemory<byte> data)
    {
        var list = DecodeAll(data);
        // DecodeAll either returns at least one image or throws, so MaxBy has a non-empty list
        // here and the null-forgiving operator holds.
        IcnsImage best = list.MaxBy(x => x.Image.Width * x.Image.Height)!;
        return best.Image;
    }

    /// <summary>解码容器里的全部尺寸。</summary>
    /// <exception cref="InvalidDataException">不是 ICNS 容器或不含可识别的图像块。</exception>
    public static IReadOnlyList<IcnsImage> DecodeAll(ReadOnlyMemory<byte> data)
    {
        var b = data.Span;
        if (b.Length < 8 || b[0] != 'i' || b[1] != 'c' || b[2] != 'n' || b[3] != 's')
        {
            throw new InvalidDataException("非 ICNS 文件（缺少 icns 签名）。");
        }

        // The length field is big-endian and counts the 8-byte file header. A value below 8 or
        // past the end of the buffer rejects the file, and any bytes after the declared total are
        // never scanned.
        uint total = ReadU32(b, 4);
        if (total < 8 || total > (uint)b.Length)
        {
            throw new InvalidDataException("ICNS 总长度字段无效。");
        }

        // 先建目录：OSType → (体部偏移, 体部长度)。同一类型后出现的覆盖先出现的。
        var directory = new Dictionary<string, (int Offset, int Length)>();
        int pos = 8;
        while (pos + 8 <= (int)total)
        {
            string type = ReadType(b, pos);
            int size = (int)ReadU32(b, pos + 4);
            // A block shorter than its own 8-byte header, or one running past the declared total,
            // ends the scan instead of throwing, so blocks already listed still decode; e.g. with
            // total 1000, a block at 900 with size 200 stops the loop here.
            if (size < 8 || (long)pos + size > total)
            {
                break;
            }

            // Offset and length skip the 8-byte type-and-size header and cover the body only.
            directory[type] = (pos + 8, size - 8);
            pos += size;
        }

        if (directory.Count == 0)
        {
            throw new InvalidDataException("ICNS 不含任何内部尺寸块。");
        }

        var results = new List<IcnsImage>();

        // RGB 平面块，若有配套遮罩则补回透明度
        foreach ((string type, (int size, bool padded, string mask)) in Standard)
        {
            if (!directory.TryGetValue(type, out var block))
            {
                continue;
            }

            try
            {
                // A body too short for the expected pixel count surfaces as InvalidDataException
                // from the RLE reader and is caught below.
                var img = DecodeRgbPlanes(data.Slice(block.Offset, block.Length), size, padded);

                if (directory.TryGetValue(mask, out var maskBlock))
                {
                    // The mask is applied only after the RGB planes decoded. ApplyMask itself
                    // returns without change when the mask body holds fewer than size × size
                    // bytes.
                    ApplyMask(img, data.Slice(maskBlock.Offset, maskBlock.Length).Span, size);
                }

                results.Add(new IcnsImage(img, type));
            }
            catch (Exception ex) when (ex is InvalidDataException or NotSupportedException)
            {
                // 单块坏了不影响其余块，跳过。
            }
        }

        // ARGB 块自身携带 alpha
        foreach ((string type, int px) in ArgbBlocks)
        {
            if (!directory.TryGetValue(type, out var block))
            {
                continue;
            }

            try
            {
                results.Add(new IcnsImage(DecodeArgb(data.Slice(block.Offset, block.Length), px), type));
            }
            catch (Exception ex) when (ex is InvalidDataException or NotSupportedException)
            {
            }
        }

        // 内嵌 PNG / JPEG 2000 的块
        foreach (string type in EmbeddedBlocks)
        {
            // it32 is also listed in Standard, so its body is tried both ways. Each decoding that
            // succeeds adds its own entry.
            if (!directory.TryGetValue(type, out var block))
            {
                continue;
            }

            try
            {
                // DecodeJp2 sniffs the body, so a body with neither a PNG nor a JPEG 2000
                // signature throws and is skipped here.
                results.Add(new IcnsImage(DecodeJp2(data.Slice(block.Offset, block.Length)), type));
            }
            catch (Exception ex) when (ex is InvalidDataException or NotSupportedException)
            {
            }
        }

        // Reached when blocks exist but none has a known type, or every known one failed.
        if (results.Count == 0)
        {
            throw new InvalidDataException("ICNS 中没有可解码的图像块（不支持的编码或已损坏）。");
        }

        return results;
    }

    /// <summary>解 RGB 平面块：RLE 编码的 red/green/blue 三平面，alpha 置为不透明。</summary>
    /// <param name="padded">块首带 4 字节填充头，需先跳过。</param>
    private static RgbaImage DecodeRgbPlanes(ReadOnlyMemory<byte> b, int px, bool padded)
    {
        var span = b.Span;

        if (padded)
        {
            // 4 字节填充头
            if (span.Length < 4)
            {
                throw new InvalidDataException("ICNS ARGB 块长度不足。");
            }

            // In the Standard table only it32 is marked padded; the four skipped bytes are not
            // inspected.
            span = span[4..];
        }

        // e.g. px 48 gives 2304 pixels per plane and a 9216-byte RGBA buffer.
        int total = px * px;
        var planes = DecodePlanes(span, 3, total);

        var rgba = new byte[total * 4];
        for (int i = 0; i < total; i++)
        {
            rgba[i * 4] = planes[0][i];
            rgba[i * 4 + 1] = planes[1][i];
            rgba[i * 4 + 2] = planes[2][i];
            // Alpha starts fully opaque; a matching mask block may overwrite it afterwards.
            rgba[i * 4 + 3] = 255;
        }

        return new RgbaImage(px, px, rgba);
    }

    /// <summary>解 ARGB 块：<c>ARGB</c> 头之后是 RLE 编码的 A、R、G、B 四平面。</summary>
    private static RgbaImage DecodeArgb(ReadOnlyMemory<byte> b, int px)
    {
        var span = b.Span;
        if (span.Length < 4 || span[0] != 'A' || span[1] != 'R' || span[2] != 'G' || span[3] != 'B')
        {
            throw new InvalidDataException("ICNS 遮罩块长度不足。");
        }

        int n = px * px;
        // If the body after the 4-byte tag is exactly 4 × n bytes, DecodePlanes reads it as raw
        // interleaved bytes instead of RLE.
        var planes = DecodePlanes(span[4..], 4, n);
        var rgba = new byte[n * 4];
        // 平面顺序：A, R, G, B。
        for (int i = 0; i < n; i++)
        {
            // The A plane is stored first in the block but lands in the fourth byte of each RGBA
            // pixel.
            rgba[i * 4 + 3] = planes[0][i];
            rgba[i * 4] = planes[1][i];
            rgba[i * 4 + 1] = planes[2][i];
            rgba[i * 4 + 2] = planes[3][i];
        }

        return new RgbaImage(px, px, rgba);
    }

    /// <summary>把未压缩的 8 位遮罩（px × px 字节）写进图像的 alpha 通道；长度不足时忽略。</summary>
    private static void ApplyMask(RgbaImage image, ReadOnlySpan<byte> b, int px)
    {
        int total = px * px;
        if (b.Length < total)
        {
            return;
        }

        // Writes into the array returned by ToRgbaBytes, one mask byte per pixel in row order;
        // mask bytes beyond px × px are ignored.
        var rgba = image.ToRgbaBytes();
        for (int i = 0; i < total; i++)
        {
            rgba[i * 4 + 3] = b[i];
        }
    }

    /// <summary>解内嵌块：PNG，或 JPEG 2000（裸 J2K 码流或 JP2 容器）。</summary>
    private static RgbaImage DecodeJp2(ReadOnlyMemory<byte> data)
    {
        var span = data.Span;
        if (span.Length >= 8 && span[0] == 0x89 && span[1] == 0x50 && span[2] == 0x4E && span[3] == 0x47)
        {
            return PngDecoder.Decode(data.Span);
        }

        // 真正的 JPEG 2000 码流：裸 J2K（FF 4F FF 51）或 JP2 容器（jP 标记）
        if ((span.Length >= 4 && span[0] == 0xFF && span[1] == 0x4F && span[2] == 0xFF && span[3] == 0x51)
            || (span.Length >= 12 && span[4] == 0x6A && span[5] == 0x50 && span[6] == 0x20 && span[7] == 0x20))
        {
            return DecodeRealJp2(data);
        }

        throw new InvalidDataException("未知的 ic1X 内嵌格式（非 PNG 亦非 JPEG 2000）。");
    }

    /// <summary>解真正的 JPEG 2000 码流（裸 J2K 或 JP2 容器）。</summary>
    private static RgbaImage DecodeRealJp2(ReadOnlyMemory<byte> data)
    {
        Jpeg2000Image decoded = Jpeg2000ImageDecoder.Decode(data.Span);
        int w = decoded.Width;
        int h = decoded.Height;
        int n = w * h;
        var rgba = new byte[n * 4];
        for (int i = 0; i < n; i++)
        {
            byte r;
            byte g;
            byte bl;
            // With three or more components, the first three are taken as R, G and B. With one or
            // two, the first is copied into all three channels as grey.
            if (decoded.Components >= 3)
            {
                r = Saturate(decoded.Samples[0][i]);
                g = Saturate(decoded.Samples[1][i]);
                bl = Saturate(decoded.Samples[2][i]);
            }
            else
            {
                byte v = Saturate(decoded.Samples[0][i]);
                r = g = bl = v;
            }

            rgba[i * 4] = r;
            rgba[i * 4 + 1] = g;
            rgba[i * 4 + 2] = bl;
            // The fourth component becomes alpha only when there are exactly four; e.g. a
            // two-component image still gets alpha 255.
            rgba[i * 4 + 3] = decoded.Components == 4 ? Saturate(decoded.Samples[3][i]) : (byte)255;
        }

        return new RgbaImage(w, h, rgba);
    }

    /// <summary>
    /// Clamps out-of-range samples instead of letting the byte cast wrap them; e.g. -5 becomes 0
    /// and 300 becomes 255.
    /// </summary>
    private static byte Saturate(int v) => (byte)Math.Clamp(v, 0, 255);

    /// <summary>把 OSType 数字解析成四字节名字。</summary>
    private static string ReadType(ReadOnlySpan<byte> b, int offset)
        => string.Create(4, (b[offset], b[offset + 1], b[offset + 2], b[offset + 3]), static (span, t) =>
        {
            // Each byte becomes the char with the same code, so the result can be compared
            // directly with the four-letter dictionary keys.
            span[0] = (char)t.Item1;
            span[1] = (char)t.Item2;
            span[2] = (char)t.Item3;
            span[3] = (char)t.Item4;
        });

    /// <summary>大端读 4 字节。</summary>
    private static uint ReadU32(ReadOnlySpan<byte> b, int offset)
        => ((uint)b[offset] << 24) | ((uint)b[offset + 1] << 16) | ((uint)b[offset + 2] << 8) | b[offset + 3];

    /// <summary>
    /// 解码若干个 RLE 平面。
    /// </summary>
    /// <remarks>
    /// 操作码小于 128 时照抄随后的 <c>操作码 + 1</c> 个字节；
    /// 不小于 128 时把随后的一个字节重复 <c>操作码 - 125</c> 次。
    /// 若块长恰好等于未压缩大小，则按逐像素交错的原始数据读取。
    /// </remarks>
    private static byte[][] DecodePlanes(ReadOnlySpan<byte> b, int planes, int pixels)
    {
        var result = new byte[planes][];
        for (int c = 0; c < planes; c++)
        {
            result[c] = new byte[pixels];
        }

        // 若块长恰好等于「无压缩」大小，则按交错的原始像素拷贝。
        long raw = (long)planes * pixels;
        if (b.Length == raw)
        {
            // e.g. a 16×16 ARGB body of 4 × 256 = 1024 bytes is copied as pixel-interleaved A, R,
            // G, B bytes; any other length is parsed as RLE below.
            for (int i = 0; i < pixels; i++)
            {
                for (int c = 0; c < planes; c++)
                {
                    result[c][i] = b[(i * planes) + c];
                }
            }

            return result;
        }

        int offset = 0;
        for (int c = 0; c < planes; c++)
        {
            // The shared offset continues where the previous plane ended, so planes are read in
            // stored order; bytes left after the last plane are ignored.
            result[c] = DecodePlane(b, ref offset, pixels);
        }

        return result;
    }

    /// <summary>解一个 RLE 平面，返回恰好 <paramref name="count"/> 字节。</summary>
    private static byte[] DecodePlane(ReadOnlySpan<byte> src, ref int offset, int count)
    {
        var output = new byte[count];
        int o = 0;
        while (o < count)
        {
            if (offset >= src.Length)
            {
                throw new InvalidDataException("ICNS RLE 数据不足。");
            }

            byte control = src[offset++];
            if (control >= 0x80)
            {
                // 重复串：取后续一个字节，重复 control - 125 次
                int run = control - 125;
                if (offset >= src.Length)
                {
                    throw new InvalidDataException("ICNS RLE 数据不足。");
                }

                byte value = src[offset++];
                // Runs that overshoot the plane are cut to fit; e.g. control 0xFF (run 130) with
                // only 10 bytes left writes 10.
                int take = Math.Min(run, count - o);
                for (int k = 0; k < take; k++)
                {
                    output[o++] = value;
                }
            }
            else
            {
                // Control 0 copies 1 byte and 0x7F copies 128.
                int len = control + 1;
                // The whole literal must be present in the source, even when only part of it fits
                // in the plane.
                if (offset + len > src.Length)
                {
                    throw new InvalidDataException("ICNS RLE 数据不足。");
                }

                int take = Math.Min(len, count - o);
                src.Slice(offset, take).CopyTo(output.AsSpan(o));
                o += take;
                // The offset advances by the full literal length even when take was shortened, so
                // the surplus bytes are skipped and not read as the next plane.
                offset += len;
            }
        }

        return output;
    }
}

/*
 * Builds an ICNS byte stream from square images. Encode picks a block format for each edge length
 * and encodes the image into one or two type/body pairs. It then writes every block as its
 * 4-character type, a big-endian length that includes the 8-byte header, and the body, all behind
 * an "icns" header whose length covers the whole file. Sizes 128, 256, 512 and 1024 become PNG
 * bodies, and 16 and 32 become ARGB blocks when the options ask for it. Otherwise 16, 32 and 48
 * become an RLE RGB block plus a raw mask block, with EncodeRle and CountRun producing the
 * run-length form the decoder reads.
 */
namespace AlnoTo.Imaging;

/// <summary>
/// macOS ICNS <c>.icns</c> 格式<strong>编码器</strong>。
/// </summary>
/// <remarks>
/// <para>
/// 给定一组正方形位图（同一图标的多个尺寸），装入一个 ICNS 容器。
/// </para>
/// <para>
/// 128/256/512/1024 存成 PNG 块；16/32/48 存成 RLE 编码的 RGB 平面块加配套的未压缩 8 位 alpha 遮罩块，
/// 或在 <see cref="IcnsEncodeOptions.PreferArgbForSmallSizes"/> 为 <c>true</c> 时对 16/32 写 RLE 编码的 ARGB 块。
/// 其他尺寸不支持。
/// </para>
/// </remarks>
public static class IcnsEncoder
{
    /// <summary>128 及以上：边长 → PNG 块的 OSType。</summary>
    private static readonly Dictionary<int, string> PngBySize = new()
    {
        [128] = "ic07",
        [256] = "ic08",
        [512] = "ic09",
        [1024] = "ic10"
    };

    /// <summary>标准尺寸：边长 → (RGB 块名, alpha 遮罩块名)。</summary>
    private static readonly Dictionary<int, (string Rgb, string Alpha)> StandardBySize = new()
    {
        [16] = ("is32", "s8mk"),
        [32] = ("il32", "l8mk"),
        [48] = ("ih32", "h8mk"),
    };

    /// <summary>ARGB 块（自带 alpha）：边长 → 块名。</summary>
    private static readonly Dictionary<int, string> ArgbBySize = new()
    {
        [16] = "ic04",
        [32] = "ic05"
    };

    /// <summary>
    /// 把一组方图（同一图标的多个尺寸）编码为 ICNS 字节流。
    /// </summary>
    /// <param name="images">按尺寸排列的图集，每张必须为正方形。</param>
    /// <param name="options">写出外观选项（可空，用默认值）。</param>
    /// <exception cref="ArgumentNullException"><paramref name="images"/> 或其中某张图为空。</exception>
    /// <exception cref="ArgumentException"><paramref name="images"/> 为空集或含非正方形图。</exception>
    /// <exception cref="NotSupportedException">存在不支持的尺寸。</exception>
    public static byte[] Encode(IReadOnlyList<RgbaImage> images, IcnsEncodeOptions? options = null)
    {
        ArgumentNullException.ThrowIfNull(images);
        if (images.Count == 0)
        {
            throw new ArgumentException("至少需要一张图像。", nameof(images));
        }

        // A null options argument falls back to the record's defaults, which keep the
        // RGB-plus-mask form for 16 and 32.
        IcnsEncodeOptions opts = options ?? new IcnsEncodeOptions();

        // 先把每张图装进对应的块。
        var blocks = new List<(string Type, byte[] Body)>();
        foreach (RgbaImage img in images)
        {
            ArgumentNullException.ThrowIfNull(img);
            if (img.Width != img.Height)
            {
                throw new ArgumentException($"ICNS 只支持正方形图，收到 {img.Width}×{img.Height}。", nameof(images));
            }

            int s = img.Width;
            // Checked first, so only 128, 256, 512 and 1024 take the PNG path.
            if (s >= 128 && PngBySize.TryGetValue(s, out string? png))
            {
                blocks.Add((png, EncodePng(img)));
                continue;
            }

            // 48 has no ARGB entry, so it falls through to the RGB-plus-mask form even when ARGB
            // is preferred.
            if (opts.PreferArgbForSmallSizes && ArgbBySize.TryGetValue(s, out string? argb))
            {
                blocks.Add((argb, EncodeArgbBlock(img)));
                continue;
            }

            if (StandardBySize.TryGetValue(s, out (string Rgb, string Alpha) std))
            {
                blocks.Add((std.Rgb, EncodeRgbBlock(img, std.Rgb == "ic14")));
                // The mask block is added right after its RGB block; e.g. a 32 image yields il32
                // then l8mk.
                blocks.Add((std.Alpha, EncodeMask(img)));
                continue;
            }

            // Any other size, e.g. 64, aborts the whole call before anything is assembled.
            throw new NotSupportedException($"不支持的 ICNS 尺寸 {s}×{s}（当前支持 16/32/48/128/256/512）。"
                + "若需 SVG 矢量块，请使用 GamIconsIcns 林舟原创方案。");
        }

        // 拼装各块：OSType + 含头长度 + 体部
        var body = new List<byte>();
        foreach ((string type, byte[] block) in blocks)
        {
            body.AddRange(System.Text.Encoding.ASCII.GetBytes(type));
            // The length counts the 8-byte type-and-length header; e.g. a 256-byte s8mk body is
            // written as 264.
            WriteU32(body, (uint)(block.Length + 8));
            body.AddRange(block);
        }

        // 最后拼装 .icns 文件
        var output = new List<byte>(8 + body.Count);
        output.AddRange(System.Text.Encoding.ASCII.GetBytes("icns"));
        // The top-level length is the 8-byte icns header plus every block with its own header, so
        // it equals the full output size.
        WriteU32(output, (uint)(8 + body.Count));
        output.AddRange(body);
        return output.ToArray();
    }

    /// <summary>把图像编码为 PNG 字节；只有存在非不透明像素时才写 alpha。</summary>
    private static byte[] EncodePng(RgbaImage img)
    {
        byte[] bgra = img.ToRgbaBytes();
        int n = img.Width * img.Height;
        var rgb = new byte[n * 3];
        var alpha = new byte[n];
        bool anyAlpha = false;
        for (int i = 0; i < n; i++)
        {
            rgb[i * 3] = bgra[i * 4];
            rgb[i * 3 + 1] = bgra[i * 4 + 1];
            rgb[i * 3 + 2] = bgra[i * 4 + 2];
            alpha[i] = bgra[i * 4 + 3];
            // Notes whether any pixel is not fully opaque; only then is the alpha array passed to
            // the PNG writer, otherwise null.
            anyAlpha |= alpha[i] != 255;
        }

        return PngEncoder.WriteTrueColor(img.Width, img.Height, rgb, 3, anyAlpha ? alpha : null);
    }

    /// <summary>
    /// ARGB 块：先写 <c>ARGB</c> 头，再按 A、R、G、B 四个平面顺序逐一 RLE。
    /// </summary>
    private static byte[] EncodeArgbBlock(RgbaImage img)
    {
        int n = img.Width * img.Height;
        byte[] bgra = img.ToRgbaBytes();
        var x0 = new byte[n];
        var r = new byte[n];
        var g = new byte[n];
        var b = new byte[n];
        for (int i = 0; i < n; i++)
        {
            // Alpha goes to the first plane to match the A, R, G, B order the decoder reads.
            x0[i] = bgra[i * 4 + 3];
            r[i] = bgra[i * 4];
            g[i] = bgra[i * 4 + 1];
            b[i] = bgra[i * 4 + 2];
        }

        var body = new List<byte>();
        body.AddRange(System.Text.Encoding.ASCII.GetBytes("ARGB"));
        body.AddRange(EncodeRle(x0));
        body.AddRange(EncodeRle(r));
        body.AddRange(EncodeRle(g));
        body.AddRange(EncodeRle(b));

        return [..body];
    }

    /// <summary>
    /// RGB 平面块：可选的 4 字节零填充头，再按 red/green/blue 三平面逐一 RLE。
    /// </summary>
    private static byte[] EncodeRgbBlock(RgbaImage img, bool padded)
    {
        int n = img.Width * img.Height;
        byte[] bgra = img.ToRgbaBytes();
        var red = new byte[n];
        var green = new byte[n];
        var blue = new byte[n];
        for (int i = 0; i < n; i++)
        {
            red[i] = bgra[i * 4];
            green[i] = bgra[i * 4 + 1];
            blue[i] = bgra[i * 4 + 2];
        }

        var body = new List<byte>();
        if (padded)
        {
            body.AddRange(new byte[4]);
        }

        body.AddRange(EncodeRle(red));
        body.AddRange(EncodeRle(green));
        body.AddRange(EncodeRle(blue));
        return [..body];
    }

    /// <summary>
    /// Alpha 遮罩块：每像素 1 字节 alpha，不压缩。
    /// </summary>
    private static byte[] EncodeMask(RgbaImage img)
    {
        int n = img.Width * img.Height;
        byte[] bgra = img.ToRgbaBytes();
        var alpha = new byte[n];
        for (int i = 0; i < n; i++)
        {
            alpha[i] = bgra[i * 4 + 3];
        }

        // Raw bytes, exactly px × px long, which is the length the decoder's mask step requires
        // before it applies them.
        return alpha;
    }

    /// <summary>
    /// RLE 编码一个平面：3 字节以上的重复串写操作码 <c>125 + n</c> 加被重复的字节（n 最多 130）；
    /// 其余字节攒成原始串，写操作码 <c>n - 1</c> 加原始字节（n 最多 128）。
    /// </summary>
    private static byte[] EncodeRle(byte[] data)
    {
        var output = new List<byte>();
        int i = 0;
        // An empty plane yields an empty result.
        while (i < data.Length)
        {
            int repeat = CountRun(data, i);
            // Runs of 3 or more bytes get a repeat code; e.g. 7,7,7,7 becomes 129 then 7, which
            // the decoder expands to 129 − 125 = 4 copies.
            if (repeat >= 3)
            {
                output.Add((byte)(125 + repeat)); // 重复串操作码
                output.Add(data[i]);              // 被重复的字节
                i += repeat;
                continue;
            }

            // 累积不足 3 字节的原始串
            int start = i;
            int literal = 0;
            // A literal stops at 128 bytes, the most that codes 0 to 127 can describe, or just
            // before a run of 3, so the next pass encodes that run; e.g. 1,2 followed by 5,5,5
            // gives code 1 with bytes 1,2.
            while (i < data.Length && literal < 128 && CountRun(data, i) < 3)
            {
                literal++;
                i++;
            }

            output.Add((byte)(literal - 1)); // 原始串操作码
            output.AddRange(data.AsSpan(start, literal).ToArray());
        }

        return [..output];
    }

    /// <summary>计算从 <paramref name="start"/> 起相同字节的连续数（上限 130）。</summary>
    private static int CountRun(byte[] data, int start)
    {
        int n = 1;
        // The 130 cap keeps the repeat code 125 + n at no more than 255, so it fits in one byte; a
        // run of 200 equal bytes is split into 130 and 70.
        while (start + n < data.Length && data[start + n] == data[start] && n < 128 + 2)
        {
            n++;
        }

        return n;
    }

    /// <summary>把无符号 32 位大端写入拼装缓冲。</summary>
    private static void WriteU32(List<byte> b, uint v)
    {
        // Most significant byte first, matching the big-endian reads in the decoder.
        b.Add((byte)(v >> 24));
        b.Add((byte)(v >> 16));
        b.Add((byte)(v >> 8));
        b.Add((byte)v);
    }
}

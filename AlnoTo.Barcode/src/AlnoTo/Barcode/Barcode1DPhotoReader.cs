/*
 * Reads 1D barcodes from a grayscale photo stored as a row-major byte array of width × height.
 * Each public entry point runs the same loop: at angle 0 it uses the image as is, and at any other
 * angle it rotates the image onto a larger white canvas, then decodes every pixel row and votes on
 * the decoded strings. For 8- and 13-character results, rows are first binarised by a local mean
 * and deviation threshold (Adaptive), and each row gets a grayscale subpixel retry; CountHits or
 * ScanWithExtents does the counting. Other linear symbologies go through ToModules and a fixed
 * chain of row readers, and TryDecodeLinear counts their votes. Positions found on a rotated
 * canvas are mapped back to the source image by Forward, which must keep the same canvas geometry
 * as Rotate.
 */
namespace AlnoTo.Barcode;

using System;
using System.Collections.Generic;
using System.Linq;
using App.Text;

/// <summary>
/// 摄影输入的 1D 条码识读：按一组扫描角旋转灰度图，用局部标准差自适应二值化后逐行
/// 解码 EAN-13/EAN-8（二值行失败时以灰度行亚像素解码兜底），按行命中次数投票定出结果；
/// 另有 Code 128/93/39、ITF、Codabar 与 GS1 DataBar 的逐行线性码识读。
/// 任一没读到就返回 null/false 或空集。
/// </summary>
public static class Barcode1DPhotoReader
{
    // 单结果扫描角：小角在前，随后是各角 +180° 的翻转角
    static readonly double[] ScanAngles = BuildScanAngles();

    // 多符号扫描角：θ≈0 为主，±4°…±16° 补倾斜
    static readonly double[] ScanAnglesAll = [0, 4, -4, 8, -8, 12, -12, 16, -16];

    /// <summary>把正/负角交错排成 0,6,-6,…,40,-40 的序列，并在其后附上各角 +180° 的翻转角。</summary>
    static double[] BuildScanAngles()
    {
        // With 13 base angles the array holds 26 entries: indexes 0–12 are the base angles in
        // order, and 13–25 are the same angles plus 180 (0, 6, −6, … then 180, 186, 174, …, 220,
        // 140). Callers scan in this order and most of them stop at the first hit, so small tilts
        // are tried first.
        double[] pos = [0, 6, -6, 12, -12, 18, -18, 24, -24, 30, -30, 40, -40];
        double[] result = new double[pos.Length * 2];
        for (int i = 0; i < pos.Length; i++)
        {
            result[i] = pos[i];
            result[pos.Length + i] = pos[i] + 180;
        }
        return result;
    }

    /// <summary>
    /// 摄影 1D 一键识读：按扫描角依次旋转，返回第一个成立的 13/8 位结果。
    /// </summary>
    public static bool TryRead(byte[] gray, int width, int height, out string? symbology, out string? text)
    {
        symbology = null;
        text = null;
        // Rejects a null array, a non-positive size or a buffer shorter than width × height before
        // any row is indexed. Bytes beyond width × height are ignored.
        if (gray is null || width <= 0 || height <= 0 || gray.Length < width * height)
            return false;

        foreach (double angle in ScanAngles)
        {
            byte[] g;
            int gw, gh;
            // Angle 0 scans the caller's buffer directly without copying it. Every other angle,
            // including 180, gets a new rotated canvas whose dimensions differ from the input.
            if (angle == 0)
            {
                g = gray; gw = width; gh = height;
            }
            else
            {
                (g, gw, gh) = Rotate(gray, width, height, angle);
            }
            string? binary = ScanBinary(g, gw, gh);
            if (binary is not null)
            {
                // The label depends only on length: an 8-character result gets one string-table
                // label, and any other result gets the other. ScanBinary returns only 13- or
                // 8-character values.
                symbology = binary.Length == 8 ? StringTable.GetString18() : StringTable.GetString17();
                text = binary;
                return true;
            }
        }

        return false;
    }

    /// <summary>
    /// 摄影多符号扫描：返回一张图里所有成立的 13/8 位结果。以 θ≈0 为主，
    /// 其余小角度增强倾斜后的召回，并按文本去重。
    /// </summary>
    public static IReadOnlyList<(string symbol, string value)> TryReadAll(byte[] gray, int width, int height)
    {
        if (gray is null || width <= 0 || height <= 0 || gray.Length < width * height)
            return Array.Empty<(string, string)>();

        // The ordinal set merges the same text found at several angles, so a value read at 0° and
        // at 4° is reported once. Hit thresholds apply per angle inside ReadAll and are never
        // applied to sums across angles.
        var found = new HashSet<string>(StringComparer.Ordinal);

        foreach (double angle in ScanAnglesAll)
        {
            byte[] g;
            int gw, gh;
            if (angle == 0)
            {
                g = gray; gw = width; gh = height;
            }
            else
            {
                (g, gw, gh) = Rotate(gray, width, height, angle);
            }
            foreach (string r in ReadAll(g, gw, gh))
            {
                found.Add(r);
            }
        }

        var result = new List<(string, string)>();
        // Result order follows HashSet enumeration, which is not defined, so callers should not
        // depend on it.
        result.AddRange(found.Select(static t => (t.Length == 8 ? StringTable.GetString18() : StringTable.GetString17(), t)));
        return result.AsReadOnly();
    }

    /// <summary>
    /// 在未旋转的原图上扫描，返回每个符号连同加了静区边距的包围盒：
    /// (class, value, left, top, width, height)。
    /// </summary>
    public static IReadOnlyList<(string symbol, string value, int left, int top, int width, int height)> TryReadAllWithBoxes(byte[] gray, int width, int height)
    {
        if (gray is null || width <= 0 || height <= 0 || gray.Length < width * height)
            return Array.Empty<(string, string, int, int, int, int)>();

        // Only the unrotated image is scanned here. The boxes therefore need no mapping, but a
        // tilted symbol that decodes only at other angles is not reported.
        var found = ScanWithExtents(gray, width, height);
        var result = new List<(string, string, int, int, int, int)>();
        // ScanWithExtents yields (firstRow, lastRow, start, end, hits), so left/right here bind to
        // the first and last hit row and top/bottom to the start and end column. That is why the
        // box takes its x from top and its y from left.
        foreach ((string value, (int left, int right, int top, int bottom, int hits)) in found)
        {
            // Uses the same acceptance rule as ReadAll: a 13-character value needs 2 rows and an
            // 8-character value needs 12.
            if (!((value.Length == 13 && hits >= 2) || (value.Length == 8 && hits >= 12))) continue;
            int valW = right - left;
            // Example: hit rows 100..140 and columns 50..250 give valW 40, quiet max(6, 20+10) =
            // 30 and vPad max(6, 10) = 10. The box is then x 40, y 70, width min(width−40, 220)
            // and height min(height−70, 100). quiet pads rows and vPad pads columns.
            int quiet = Math.Max(6, valW / 2 + valW / 4);
            int vPad = Math.Max(6, (bottom - top) / 20);
            int refLeft = Math.Max(0, top - vPad);
            int refTop = Math.Max(0, left - quiet);
            int refWidth = Math.Min(width - refLeft, (bottom - top) + 2 * vPad);
            int refHeight = Math.Min(height - refTop, valW + 2 * quiet);
            result.Add((value.Length == 8 ? StringTable.GetString18() : StringTable.GetString17(), value, refLeft, refTop, refWidth, refHeight));
        }
        return result;
    }

    /// <summary>
    /// 按扫描角扫描，每个值保留命中最多的那个角度；再按命中数从高到低取出各符号，
    /// 在其所在的旋转光栅上裁切，并把包围盒映射回原图坐标。中心落在已取符号半径内的
    /// 候选被跳过。
    /// </summary>
    public static IReadOnlyList<(string symbol, string value, int left, int top, int width, int height, byte[] crop, (int width, int height) size)> TryReadAllWithCrops(byte[] gray, int width, int height)
    {
        if (gray is null || width <= 0 || height <= 0 || gray.Length < width * height)
            return Array.Empty<(string, string, int, int, int, int, byte[], (int, int))>();

        var best = new Dictionary<string, (double angle, int left, int right, int top, int bottom, int hits)>(StringComparer.Ordinal);
        // All 26 angles are scanned with no early exit, unlike TryRead and TryDeskew.
        foreach (double angle in ScanAngles)
        {
            byte[] g;
            int gw, gh;
            if (angle == 0)
            {
                g = gray; gw = width; gh = height;
            }
            else
            {
                (g, gw, gh) = Rotate(gray, width, height, angle);
            }
            foreach ((string value, (int left, int right, int top, int bottom, int hits)) in ScanWithExtents(g, gw, gh))
            {
                if (!((value.Length == 13 && hits >= 2) || (value.Length == 8 && hits >= 12))) continue;
                // Because the comparison is strictly greater, a tie keeps the angle that came
                // earlier in ScanAngles.
                if (!best.TryGetValue(value, out var prev) || hits > prev.hits)
                {
                    best[value] = (angle, left, right, top, bottom, hits);
                }
            }
        }

        var boxes = best.Select(kv =>
        {
            // As in TryReadAllWithBoxes, top/bottom are columns and left/right are rows, so cy
            // here is the column centre and cx the row centre. Forward takes (x, y), which
            // explains the swapped arguments; the tuple's cx/cy end up as source-image x/y.
            double cy = (kv.Value.top + kv.Value.bottom) / 2.0;
            double cx = (kv.Value.left + kv.Value.right) / 2.0;
            var (x, y) = Forward(cy, cx, kv.Value.angle, width, height);
            return (symbol: kv.Key, kv.Value, cx: x, cy: y, h: kv.Value.bottom - kv.Value.top);
        }).OrderByDescending(static x => x.Value.hits).ToList();
        var result = new List<(string, string, int, int, int, int, byte[], (int, int))>();
        var claimed = new List<(double x, double y, double r)>();
        foreach (var b in boxes)
        {
            // A candidate whose mapped centre lies inside the circle of any symbol already kept is
            // dropped. Two different values read at nearly the same spot therefore yield only the
            // one with more hits.
            if (claimed.Exists(k => { double dx = k.x - b.cx, dy = k.y - b.cy; return dx * dx + dy * dy < k.r * k.r; }))
                continue;
            var (bv, bl, br, bt, bb, _) = b.Value;
            byte[] srcG; int sW, sH;
            // The chosen angle's canvas is built again here because the scan loop keeps only
            // extents, not rotated images.
            if (bv == 0) { srcG = gray; sW = width; sH = height; }
            else (srcG, sW, sH) = Rotate(gray, width, height, bv);
            // barW is the row span and barH the column span. Example: rows 100..140 and columns
            // 50..250 give vPad max(24, 25) = 25, nb max(40, 50) = 50 and hPad max(10, 5) = 10.
            // The crop then covers columns 25..275 and rows 90..150, clamped to the canvas, which
            // is 251 × 61 pixels.
            int barW = br - bl;
            int barH = bb - bt;
            int vPad = Math.Max(24, barH / 8);
            int nb = Math.Max(barW, barH / 4);
            int hPad = Math.Max(10, (nb - barW) / 2);
            // lo/hi are inclusive column bounds and ro/wi inclusive row bounds on the rotated
            // canvas; sW is the canvas width and sH its height.
            int lo = Math.Max(0, bt - vPad), ro = Math.Max(0, bl - hPad);
            int hi = Math.Min(sW - 1, bb + vPad), wi = Math.Min(sH - 1, br + hPad);
            int mw = hi - lo + 1, mh = wi - ro + 1;
            if (mw <= 0 || mh <= 0) continue;
            // 裁切取自旋转后的光栅；公开的包围盒映射回原图坐标。
            byte[] crop = new byte[mw * mh];
            for (int i = 0; i < mh; i++)
                Array.Copy(srcG, (ro + i) * sW + lo, crop, i * mw, mw);
            var (dl, dt, dw, dh) = Forward(lo, ro, hi, wi, bv, width, height);
            result.Add((b.symbol.Length == 8 ? StringTable.GetString18() : StringTable.GetString17(), b.symbol, dl, dt, dw, dh, crop, (mw, mh)));
            // The claim radius is half the symbol's column span, but at least 24 pixels, centred
            // on its mapped centre in source-image coordinates.
            claimed.Add((b.cx, b.cy, Math.Max(24, b.h * 0.5)));
        }
        return result;
    }

    /// <summary>
    /// 按扫描角依次旋转，返回第一张能读出 13/8 位结果或线性码的旋转图；都读不到时
    /// 原样返回输入并给出 false。
    /// </summary>
    public static bool TryDeskew(byte[] gray, int width, int height, out byte[] aligned, out int alignedWidth, out int alignedHeight)
    {
        // Unlike the other entry points, this throws on a null buffer and does not check the size,
        // so width × height must fit within the array.
        ArgumentNullException.ThrowIfNull(gray, StringTable.GetString19());

        foreach (double angle in ScanAngles)
        {
            byte[] g;
            int gw, gh;
            if (angle == 0)
            {
                g = gray; gw = width; gh = height;
            }
            else
            {
                (g, gw, gh) = Rotate(gray, width, height, angle);
            }

            // EAN-style voting runs first, and the linear chain runs only when it finds nothing.
            // Success from either one accepts this angle.
            if (ScanBinary(g, gw, gh) == null && !TryDecodeLinear(g, gw, gh).HasValue)
            {
                continue;
            }

            // At angle 0, aligned is the caller's own array rather than a copy.
            aligned = g;
            alignedWidth = gw;
            alignedHeight = gh;
            return true;
        }

        // On failure the outputs echo the input unchanged, so aligned is the same array as gray.
        aligned = gray;
        alignedWidth = width;
        alignedHeight = height;
        return false;
    }

    /// <summary>
    /// 把旋转画布上的点映射回原图坐标（与 Rotate 的画布几何一致）。
    /// </summary>
    static (double x, double y) Forward(double x, double y, double angleDeg, int w, int h)
    {
        // Angle 0 must be the identity, because Rotate is skipped for that angle and callers pass
        // unrotated coordinates.
        if (angleDeg == 0)
        {
            return (x, y);
        }

        double rad = angleDeg * Math.PI / 180.0;
        double c = Math.Cos(rad), sn = Math.Sin(rad);
        // The canvas size uses the same expressions as Rotate so that both compute the same canvas
        // centre. Changing one requires changing the other.
        int nw = Math.Max(1, (int)Math.Ceiling(Math.Abs(w * c) + Math.Abs(h * sn)));
        int nh = Math.Max(1, (int)Math.Ceiling(Math.Abs(w * sn) + Math.Abs(h * c)));
        double dL = x - nw / 2.0, dT = y - nh / 2.0;
        // This is the inverse mapping Rotate uses to pick its source pixel, without rounding, so a
        // canvas point maps to the source point it was sampled from.
        return (dL * c + dT * sn + w / 2.0, -dL * sn + dT * c + h / 2.0);
    }

    /// <summary>把旋转画布上的矩形四角映射回原图，取外接框并限制在原图内。</summary>
    static (int left, int top, int width, int height) Forward(int l, int t, int r, int b, double angleDeg, int w, int h)
    {
        double minX = double.MaxValue, minY = double.MaxValue, maxX = double.MinValue, maxY = double.MinValue;
        // All four corners are mapped, because the extent of a rotated rectangle can come from any
        // of them.
        foreach ((double u, double v) in new (double u, double v)[] { (l, t), (r, t), (l, b), (r, b) })
        {
            (double x, double y) = Forward(u, v, angleDeg, w, h);
            minX = Math.Min(minX, x);
            minY = Math.Min(minY, y);
            maxX = Math.Max(maxX, x);
            maxY = Math.Max(maxY, y);
        }

        // left/top are clamped into the image. The third and fourth returned values are a width
        // and a height of at least 1 that keep the box inside w × h.
        int left = Math.Clamp((int)Math.Floor(minX), 0, w - 1);
        int top = Math.Clamp((int)Math.Floor(minY), 0, h - 1);
        int right = Math.Clamp((int)Math.Ceiling(maxX) - left, 1, w - left);       // right/bottom 是 #width/#height
        int bottom = Math.Clamp((int)Math.Ceiling(maxY) - top, 1, h - top);
        return (left, top, right, bottom);
    }

    /// <summary>
    /// 逐行解码，记录每个值命中的首/末行、解码得到的起止列与命中行数。起止列优先取
    /// 二值行解码的结果，没有时取亚像素解码的结果。
    /// </summary>
    static Dictionary<string, (int firstRow, int lastRow, int start, int end, int hits)> ScanWithExtents(byte[] gray, int width, int height)
    {
        // Uses the same 25-pixel window and k of 0.34 as CountHits.
        bool[] binary = Adaptive(gray, width, height, 25, 0.34);
        var rows = new Dictionary<string, (int firstRow, int lastRow, int hits)>(StringComparer.Ordinal);
        var binarySpans = new Dictionary<string, (int start, int end)>(StringComparer.Ordinal);
        var subpixelSpans = new Dictionary<string, (int start, int end)>(StringComparer.Ordinal);
        // One row buffer is reused for every y and is fully overwritten each time.
        bool[] row = new bool[width];
        for (int y = 0; y < height; y++)
        {
            int offset = y * width;
            for (int x = 0; x < width; x++) row[x] = binary[offset + x];
            bool fromBinary = EanRowDecoder.TryDecode(row, out string? text, out int start, out int end) && text is not null;
            // The || short-circuits, so the grayscale subpixel decoder runs only when the binary
            // row fails. text, start and end then come from whichever decoder succeeded.
            if (fromBinary || EanRowDecoder.TryDecodeSubpixel(gray.AsSpan(offset, width), out text, out start, out end) && text is not null)
            {
                if (rows.TryGetValue(text, out var range))
                {
                    rows[text] = (Math.Min(range.firstRow, y), Math.Max(range.lastRow, y), range.hits + 1);
                }
                else
                {
                    rows[text] = (y, y, 1);
                }
                // Spans are kept separately by source so that binary spans can take precedence
                // below. Min/max widen the span across every row that decoded the value.
                var spans = fromBinary ? binarySpans : subpixelSpans;
                spans[text] = spans.TryGetValue(text, out var span) ? (Math.Min(span.start, start), Math.Max(span.end, end)) : (start, end);
            }
        }
        var found = new Dictionary<string, (int firstRow, int lastRow, int start, int end, int hits)>(StringComparer.Ordinal);
        foreach ((string text, (int firstRow, int lastRow, int hits)) in rows)
        {
            (int start, int end) = binarySpans.TryGetValue(text, out var span) ? span : subpixelSpans[text];
            found[text] = (firstRow, lastRow, start, end, hits);
        }
        return found;
    }

    /// <summary>
    /// 按扫描角依次旋转，返回第一个成立的线性码结果 (symbology, text)。
    /// </summary>
    public static bool TryReadLinear(byte[] gray, int width, int height, out string? symbology, out string? text)
    {
        symbology = null;
        text = null;

        if (gray is null || width <= 0 || height <= 0 || gray.Length < width * height)
            return false;

        foreach (double angle in ScanAngles)
        {
            byte[] g;
            int gw, gh;
            if (angle == 0)
            {
                g = gray;
                gw = width;
                gh = height;
            }
            else
            {
                (g, gw, gh) = Rotate(gray, width, height, angle);
            }

            // The first angle with any voted linear result wins; ScanBinary is not consulted here.
            if (TryDecodeLinear(g, gw, gh) is (string sym, string val))
            {
                symbology = sym;
                text = val;
                return true;
            }
        }

        return false;
    }

    /// <summary>
    /// 逐行解码线性码并按 (码制, 文本) 计票：Code 128、Code 93 与 GS1 DataBar 需至少
    /// 2 行，其余码制至少 3 行；取票数最多者。null = 本图无线性码。
    /// </summary>
    static (string Symbology, string Text)? TryDecodeLinear(byte[] gray, int width, int height)
    {
        var counts = new Dictionary<(string, string), int>();
        for (int y = 0; y < height; y++)
        {
            // Each row votes for the (label, text) pair from its first successful reader. Rows
            // where nothing decodes are skipped.
            if (TryDecodeLinearRow(gray.AsSpan(y * width, width)) is (string sym, string val) r)
            {
                counts[r] = counts.TryGetValue(r, out int c) ? c + 1 : 1;
            }
        }

        (string Symbology, string Text)? best = null;
        int bestHits = 0;
        foreach (((string sym, string val), int count) in counts)
        {
            // The labels needing only 2 rows are the ones TryDecodeLinearRow returns for
            // Code128Reader, Code93Reader and both DataBar decoders.
            bool strong = sym == StringTable.GetString20() || sym == StringTable.GetString21()
                || sym == StringTable.GetString22() || sym == StringTable.GetString23();
            int minHits = strong ? 2 : 3;
            // A tie keeps the first pair found. Example: a pair from Code39Reader seen on 2 rows
            // is rejected, while one from Code128Reader on 2 rows is accepted.
            if (count >= minHits && count > bestHits)
            {
                best = (sym, val);
                bestHits = count;
            }
        }

        return best;
    }

    /// <summary>
    /// 把一行灰度转成模块序列，依次试 Code 128、Code 93、Code 39、ITF、Codabar，
    /// 最后试 GS1 DataBar。
    /// </summary>
    static (string Symbology, string Text)? TryDecodeLinearRow(ReadOnlySpan<byte> row)
    {
        bool[]? modules = ToModules(row);
        if (modules == null)
            return null;

        // Readers are tried in a fixed order and the first success decides the row. A row that
        // several readers accept always counts for the earliest one.
        if (Code128Reader.TryDecode(modules, out string? code128) && code128 != null)
            return (StringTable.GetString20(), code128);
        if (Code93Reader.TryDecode(modules, out string? code93) && code93 != null)
            return (StringTable.GetString21(), code93);
        if (Code39Reader.TryDecode(modules, out string? code39) && code39 != null)
            return (StringTable.GetString24(), code39);
        if (ItfReader.TryDecode(modules, out string? itf) && itf != null)
            return (StringTable.GetString25(), itf);
        if (CodabarReader.TryDecode(modules, out string? codabar) && codabar != null)
            return (StringTable.GetString26(), codabar);

        return TryDecodeDataBar(modules);
    }

    /// <summary>在每个 true 段的起点试 GS1 DataBar 全向型（95 模块）与限定型（73 模块）。</summary>
    static (string Symbology, string Text)? TryDecodeDataBar(bool[] modules)
    {
        for (int i = 0; i < modules.Length; i++)
        {
            // Only positions where a true run begins are tried: index 0, or any index whose
            // predecessor is false.
            if (!modules[i] || (i > 0 && modules[i - 1]))
                continue;

            if (i + 95 <= modules.Length)
            {
                // The 95 modules are copied into a 96-element array starting at index 1, so index
                // 0 stays false. The 73-module copy likewise starts at index 1 of a 79-element
                // array, leaving index 0 and the last five false.
                bool[] omni = new bool[96];
                Array.Copy(modules, i, omni, 1, 95);
                if (Gs1DataBarReader.TryDecodeOmnidirectional(omni, out string? omniText) && omniText != null)
                    return (StringTable.GetString22(), omniText);
            }

            if (i + 73 <= modules.Length)
            {
                bool[] limited = new bool[79];
                Array.Copy(modules, i, limited, 1, 73);
                if (Gs1DataBarReader.TryDecodeLimited(limited, out string? limitedText) && limitedText != null)
                    return (StringTable.GetString23(), limitedText);
            }
        }

        return null;
    }

    /// <summary>
    /// 以行内最小/最大灰度的中值为阈值找亚像素边缘，把各段宽度按最窄段量化成模块；
    /// 对比度不足、边缘过少或段宽比例超出 1..100 时返回 null。
    /// </summary>
    static bool[]? ToModules(ReadOnlySpan<byte> row)
    {
        if (row.Length < 8)
            return null;

        byte min = 255;
        byte max = 0;
        foreach (byte v in row)
        {
            min = Math.Min(min, v);
            max = Math.Max(max, v);
        }
        if (max - min < 20)
            return null;

        // Example: a row ranging from 40 to 220 uses threshold 130; a row ranging from 100 to 115
        // already failed the 20-level contrast test above.
        double threshold = (min + max) / 2.0;
        double[] samples = new double[row.Length];
        for (int i = 0; i < row.Length; i++)
            samples[i] = row[i];

        IReadOnlyList<double> crossings = SubpixelEdges.FindCrossings(samples, threshold);
        if (crossings.Count < 4)
            return null;

        double[] widths = SubpixelEdges.Widths(crossings);
        // Example: widths 2.1, 4.0 and 6.2 give unit 2.1 and module counts 1, 2 (1.9 rounded) and
        // 3 (2.95 rounded).
        double unit = double.MaxValue;
        foreach (double w in widths)
        {
            if (w > 0 && w < unit)
                unit = w;
        }
        if (!double.IsFinite(unit) || unit <= 0)
            return null;

        var modules = new List<bool>(widths.Length * 3);
        // The first segment's level is whether the first sample is at or above the threshold, and
        // each later width flips it.
        bool level = samples[0] >= threshold;
        foreach (double w in widths)
        {
            int n = (int)Math.Round(w / unit);
            // Any segment that rounds to 0 or to more than 100 units rejects the whole row instead
            // of being clipped.
            if (n < 1 || n > 100)
                return null;
            for (int j = 0; j < n; j++)
                modules.Add(level);
            level = !level;
        }

        if (modules.Count < 8)
            return null;
        return modules.ToArray();
    }

    /// <summary>
    /// 在自适应二值化图上逐行解码计票：先取至少 4 行命中的 13 位结果，再取至少 8 行
    /// 命中的 8 位结果；都没有时返回 null。
    /// </summary>
    public static string? ScanBinary(byte[] gray, int width, int height)
    {
        var counts = CountHits(gray, width, height);
        if (counts.Count == 0)
            return null;

        // A 13-character value with at least 4 rows wins even if an 8-character value has more
        // rows. 8-character values are considered only when no 13-character value qualifies, and
        // they need 8 rows.
        string? ean13 = PickBest(counts, 13, 4);
        if (ean13 != null)
            return ean13;
        return PickBest(counts, 8, 8);
    }

    /// <summary>逐行解码并统计每个值的命中行数；二值行失败时改用灰度行的亚像素解码。</summary>
    static Dictionary<string, int> CountHits(byte[] gray, int width, int height)
    {
        bool[] binary = Adaptive(gray, width, height, 25, 0.34);
        var counts = new Dictionary<string, int>(StringComparer.Ordinal);
        bool[] row = new bool[width];
        for (int y = 0; y < height; y++)
        {
            int offset = y * width;
            for (int x = 0; x < width; x++) row[x] = binary[offset + x];
            // Only rows the binary decoder rejects reach the subpixel decoder, so each row adds at
            // most one vote.
            if (EanRowDecoder.TryDecode(row, out string? text) && text != null)
            {
                counts[text] = counts.TryGetValue(text, out int count) ? count + 1 : 1;
            }
            else if (EanRowDecoder.TryDecodeSubpixel(gray.AsSpan(offset, width), out string? subText) && subText != null)
            {
                counts[subText] = counts.TryGetValue(subText, out int subCount) ? subCount + 1 : 1;
            }
        }
        return counts;
    }

    /// <summary>返回命中够数的全部值：13 位至少 2 行，8 位至少 12 行。</summary>
    static List<string> ReadAll(byte[] gray, int width, int height)
    {
        var counts = CountHits(gray, width, height);
        var result = new List<string>();
        foreach ((string text, int hits) in counts)
        {
            // These limits differ from ScanBinary's 4 and 8: here a 13-character value needs only
            // 2 rows and an 8-character value needs 12.
            if ((text.Length == 13 && hits >= 2) || (text.Length == 8 && hits >= 12))
                result.Add(text);
        }
        return result;
    }

    /// <summary>在指定长度、命中不少于 minHits 的值里取命中最多者。</summary>
    static string? PickBest(Dictionary<string, int> counts, int length, int minHits)
    {
        string? best = null;
        int bestHits = 0;
        foreach ((string text, int hits) in counts)
        {
            // A tie keeps the value found first in dictionary enumeration.
            if (text.Length == length && hits >= minHits && hits > bestHits)
            {
                best = text;
                bestHits = hits;
            }
        }
        return best;
    }

    /// <summary>
    /// 局部均值/标准差自适应二值化（积分图）：阈值 = mean·(1 + k·(std/128 − 1))，
    /// 低于阈值的像素记为 true（暗）。
    /// </summary>
    static bool[] Adaptive(byte[] gray, int width, int height, int window, double k)
    {
        // The integral images are (width+1) × (height+1) with a zero first row and column, so each
        // cell holds the total of all pixels above and to its left, and box sums need no edge
        // tests.
        int stride = width + 1;
        long[] sum = new long[(width + 1) * (height + 1)];
        long[] sumSq = new long[(width + 1) * (height + 1)];
        for (int y = 0; y < height; y++)
        {
            long rowSum = 0;
            long rowSq = 0;
            for (int x = 0; x < width; x++)
            {
                long v = gray[y * width + x];
                rowSum += v;
                rowSq += v * v;
                // Each cell is the cell above plus the running total of the current row.
                sum[(y + 1) * stride + x + 1] = sum[y * stride + x + 1] + rowSum;
                sumSq[(y + 1) * stride + x + 1] = sumSq[y * stride + x + 1] + rowSq;
            }
        }

        int half = window / 2;
        bool[] result = new bool[width * height];
        for (int y = 0; y < height; y++)
        {
            // With a window of 25, half is 12, so each window covers up to 25 × 25 pixels; near
            // the borders it is clipped and area shrinks.
            int y0 = Math.Max(0, y - half);
            int y1 = Math.Min(height - 1, y + half);
            for (int x = 0; x < width; x++)
            {
                int x0 = Math.Max(0, x - half);
                int x1 = Math.Min(width - 1, x + half);
                long area = (long)(y1 - y0 + 1) * (x1 - x0 + 1);
                // The four-corner lookup gives the window sum in constant time per pixel; the
                // squared sum is computed the same way.
                long s = sum[(y1 + 1) * stride + x1 + 1] - sum[y0 * stride + x1 + 1] - sum[(y1 + 1) * stride + x0] + sum[y0 * stride + x0];
                long sq = sumSq[(y1 + 1) * stride + x1 + 1] - sumSq[y0 * stride + x1 + 1] - sumSq[(y1 + 1) * stride + x0] + sumSq[y0 * stride + x0];
                double mean = (double)s / area;
                double variance = (double)sq / area - mean * mean;
                // Floating-point rounding can make the variance slightly negative, so it is
                // floored at zero before the square root.
                double std = variance > 0 ? Math.Sqrt(variance) : 0;
                // Example with k 0.34: mean 200 and std 64 give 200·(1 + 0.34·(0.5 − 1)) = 166. A
                // flat area with std 0 gets 200·0.66 = 132, so its pixels stay light.
                double threshold = mean * (1 + k * (std / 128 - 1));
                result[y * width + x] = gray[y * width + x] < threshold;
            }
        }
        return result;
    }

    /// <summary>
    /// 绕中心旋转到能容纳整图的新画布（最近邻采样），画布外部分填白。
    /// </summary>
    static (byte[] pixels, int width, int height) Rotate(byte[] gray, int width, int height, double angleDeg)
    {
        double rad = angleDeg * Math.PI / 180.0;
        double c = Math.Cos(rad), sn = Math.Sin(rad);
        // Example: 100 × 50 at 6° gives a 105 × 61 canvas, from 104.68 and 60.18 rounded up.
        int nw = (int)Math.Ceiling(Math.Abs(width * c) + Math.Abs(height * sn));
        int nh = (int)Math.Ceiling(Math.Abs(width * sn) + Math.Abs(height * c));
        nw = Math.Max(1, nw);
        nh = Math.Max(1, nh);
        byte[] dst = new byte[nw * nh];
        // Pre-filling with 255 leaves white any canvas pixel that maps outside the source image.
        Array.Fill(dst, (byte)255);
        double cx = width / 2.0, cy = height / 2.0;
        double ncx = nw / 2.0, ncy = nh / 2.0;
        for (int y = 0; y < nh; y++)
        {
            double dy = y - ncy;
            for (int x = 0; x < nw; x++)
            {
                double dx = x - ncx;
                // Mapping each destination pixel back to a source pixel with nearest-neighbour
                // rounding leaves no holes; Forward repeats this formula without rounding.
                int sx = (int)Math.Round(dx * c + dy * sn + cx);
                int sy = (int)Math.Round(-dx * sn + dy * c + cy);
                if (sx >= 0 && sx < width && sy >= 0 && sy < height)
                {
                    dst[y * nw + x] = gray[sy * width + sx];
                }
            }
        }
        return (dst, nw, nh);
    }
}

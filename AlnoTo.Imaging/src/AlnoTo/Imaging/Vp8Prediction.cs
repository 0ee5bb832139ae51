namespace AlnoTo.Imaging;

/// <summary>Intra prediction of an already-reconstructed block from its top/left neighbours.</summary>
/// <remarks>
/// All routines assume the current block sits at position <c>o</c> in a buffer whose row stride is 32 (<see cref="Bps"/>):
/// <list type="bullet">
/// <item>the row above the block is <c>d[o - <see cref="Bps"/> +i]</c> for <c>i</c> in <c>0..size-1</c>, and one extra pixel <c>d[o - <see cref="Bps"/> + size]</c> is read by the diagonal modes;</item>
/// <item>the column to the left is <c>d[o - 1 + i*<see cref="Bps"/>]</c>;</item>
/// <item>the corner is <c>d[o - <see cref="Bps"/> - 1]</c>.</item>
/// </list>
/// </remarks>
internal static class Vp8Prediction
{
    /// <summary>
    /// Every routine indexes rows as o + y * Bps, so o must be at least Bps + 1 for the corner
    /// read, and the buffer must hold every row the block and its neighbours span.
    /// </summary>
    private const int Bps = 32;
    // 16x16 intra mode codes (intra16 macroblock modes).
    private const int BDcPredNoTop = 4, BDcPredNoLeft = 5;

    /// <summary>Saturate to the byte range.</summary>
    public static byte Clip8(int v) => (v & ~255) == 0 ? (byte)v : (byte)(v < 0 ? 0 : 255);

    // ----- 16x16 luma modes --------------------------------------------------------------------------------------------

    /// <summary>16x16 intra prediction: mode 0 DC, 1 TM, 2 VE, 3 HE, 4 DC without top, 5 DC without left.</summary>
    public static void Luma16(int mode, byte[] d, int o)
    {
        // Out-of-range codes are not rejected: any mode other than 0..5, negative ones included,
        // takes the default branch.
        switch (mode)
        {
            case 0: Dc16(d, o); break;
            case 1: TrueMotion(d, o, 16); break;
            case 2: Ve16(d, o); break;
            case 3: He16(d, o); break;
            case 4: Dc16NoTop(d, o); break;
            case 5: Dc16NoLeft(d, o); break;
            default: Fill16(d, o, 128); break; // no top and no left: 128 everywhere
        }
    }

    private static void Fill(byte[] d, int off, byte v, int count)
    {
        for (int i = 0; i < count; i++)
        {
            d[off + i] = v;
        }
    }

    /// <summary>
    /// Each pixel is top + left - corner, saturated by Clip8. With top 200 and corner 50, left 100
    /// gives 250, and left 150 gives 300, which is clipped to 255. All neighbours lie outside the
    /// block, so writing in place never disturbs a later read.
    /// </summary>
    private static void TrueMotion(byte[] d, int o, int size)
    {
        byte p = d[o - Bps - 1]; // top-left corner
        for (int y = 0; y < size; y++)
        {
            byte l = d[o - 1 + y * Bps];
            for (int x = 0; x < size; x++)
            {
                d[o + x + y * Bps] = Clip8(d[o - Bps + x] + l - p);
            }
        }
    }

    private static void Ve16(byte[] d, int o)
    {
        for (int y = 0; y < 16; y++)
        {
            // The source row sits above the block and is never overwritten, so the order of the 16
            // copies does not matter.
            System.Array.Copy(d, o - Bps, d, o + y * Bps, 16);
        }
    }

    private static void He16(byte[] d, int o)
    {
        for (int y = 0; y < 16; y++)
        {
            Fill(d, o + y * Bps, d[o + y * Bps - 1], 16);
        }
    }

    private static void Fill16(byte[] d, int o, byte v)
    {
        for (int y = 0; y < 16; y++)
        {
            Fill(d, o + y * Bps, v, 16);
        }
    }

    private static void Dc16(byte[] d, int o)
    {
        int dc = 16; // rounding term for the >> 5 average of 32 neighbours
        for (int i = 0; i < 16; i++)
        {
            dc += d[o - 1 + i * Bps] + d[o + i - Bps];
        }
        Fill16(d, o, (byte)(dc >> 5));
    }

    /// <summary>
    /// This is the rounded mean of the 16 left pixels only. With fifteen at 100 and one at 107, the
    /// result is (1607 + 8) &gt;&gt; 4 = 100.
    /// </summary>
    private static void Dc16NoTop(byte[] d, int o)
    {
        int dc = 8;
        for (int i = 0; i < 16; i++)
        {
            dc += d[o - 1 + i * Bps];
        }
        Fill16(d, o, (byte)(dc >> 4));
    }

    /// <summary>
    /// This uses the same rounding as Dc16NoTop, but over the row above; the left column is not
    /// read.
    /// </summary>
    private static void Dc16NoLeft(byte[] d, int o)
    {
        int dc = 8;
        for (int i = 0; i < 16; i++)
        {
            dc += d[o + i - Bps];
        }
        Fill16(d, o, (byte)(dc >> 4));
    }

    // ----- 8x8 chroma modes (shared by U and V) ------------------------------------------------------------------------

    /// <summary>8x8 intra prediction: mode 0 DC, 1 TM, 2 VE, 3 HE, 4 DC without top, 5 DC without left.</summary>
    public static void Chroma8(int mode, byte[] d, int o)
    {
        switch (mode)
        {
            case 0: Dc8(d, o); break;
            case 1: TrueMotion(d, o, 8); break;
            case 2: Ve8(d, o); break;
            case 3: He8(d, o); break;
            case 4: Dc8NoTop(d, o); break;
            case 5: Dc8NoLeft(d, o); break;
            // As in Luma16, any mode outside 0..5 fills the block with 128.
            default: Fill8(d, o, 128); break;
        }
    }

    private static void Ve8(byte[] d, int o)
    {
        for (int y = 0; y < 8; y++)
        {
            System.Array.Copy(d, o - Bps, d, o + y * Bps, 8);
        }
    }

    private static void He8(byte[] d, int o)
    {
        for (int y = 0; y < 8; y++)
        {
            Fill(d, o + y * Bps, d[o + y * Bps - 1], 8);
        }
    }

    private static void Fill8(byte[] d, int o, byte v)
    {
        for (int y = 0; y < 8; y++)
        {
            Fill(d, o + y * Bps, v, 8);
        }
    }

    private static void Dc8(byte[] d, int o)
    {
        int dc = 8; // rounding term for the >> 4 average of 16 neighbours
        for (int i = 0; i < 8; i++)
        {
            dc += d[o + i - Bps] + d[o - 1 + i * Bps];
        }
        Fill8(d, o, (byte)(dc >> 4));
    }

    /// <summary>
    /// This is the rounded mean of the 8 left pixels, +4 then &gt;&gt; 3; the row above is not
    /// read.
    /// </summary>
    private static void Dc8NoTop(byte[] d, int o)
    {
        int dc = 4;
        for (int i = 0; i < 8; i++)
        {
            dc += d[o - 1 + i * Bps];
        }
        Fill8(d, o, (byte)(dc >> 3));
    }

    private static void Dc8NoLeft(byte[] d, int o)
    {
        int dc = 4;
        for (int i = 0; i < 8; i++)
        {
            dc += d[o + i - Bps];
        }
        Fill8(d, o, (byte)(dc >> 3));
    }

    // ----- 4x4 luma modes ----------------------------------------------------------------------------------------------

    // RFC 6386 filter taps used throughout the 4x4 modes.
    private static byte Avg3(int a, int b, int c) => (byte)((a + 2 * b + c + 2) >> 2);
    /// <summary>
    /// Avg2 rounds halves up, e.g. Avg2(3, 4) = 4. Avg3 weights the middle tap twice, e.g. Avg3(10,
    /// 20, 40) = (10 + 40 + 40 + 2) &gt;&gt; 2 = 23.
    /// </summary>
    private static byte Avg2(int a, int b) => (byte)((a + b + 1) >> 1);

    private static void Put(byte[] d, int o, int x, int yRow, byte v) => d[o + x + yRow * Bps] = v;

    /// <summary>Top neighbour for the 4x4 modes: one row above the block, <paramref name="x"/> in <c>0..7</c> (the 4 above-right pixels are real too).</summary>
    private static int Top(byte[] d, int o, int x) => d[o + x - Bps];

    /// <summary>Left neighbour for the 4x4 modes: the column at <c>x = -1</c>,0-based row <paramref name="yRow"/>.</summary>
    private static int Left(byte[] d, int o, int yRow) => d[o - 1 + yRow * Bps];

    /// <summary>4x4 intra prediction: mode 0 DC, 1 TM, 2 VE, 3 HE, 4 RD (down-right), 5 VR, 6 LD (down-left), 7 VL, 8 HD (horizontal-down), 9 HU (horizontal-up).</summary>
    public static void Luma4(int mode, byte[] d, int o)
    {
        // The 4x4 modes read up to eight pixels of the row above (x 0..7). The four above-right
        // pixels must therefore hold valid data before Ve4, Ld4 or Vl4 run.
        switch (mode)
        {
            case 0: Dc4(d, o); break;
            case 1: TrueMotion(d, o, 4); break;
            case 2: Ve4(d, o); break;
            case 3: He4(d, o); break;
            case 4: Rd4(d, o); break;
            case 5: Vr4(d, o); break;
            case 6: Ld4(d, o); break;
            case 7: Vl4(d, o); break;
            case 8: Hd4(d, o); break;
            // Mode 9 and any unlisted value, negative ones included, end up in Hu4.
            default: Hu4(d, o); break;
        }
    }

    private static void Dc4(byte[] d, int o)
    {
        // There are eight neighbours, four above and four to the left, so +4 and >> 3 give their
        // rounded mean.
        int dc = 4;
        for (int i = 0; i < 4; i++)
        {
            dc += d[o + i - Bps] + d[o - 1 + i * Bps];
        }
        dc >>= 3;
        for (int y = 0; y < 4; y++)
        {
            Fill(d, o + y * Bps, (byte)dc, 4);
        }
    }

    private static void Ve4(byte[] d, int o)
    {
        // Each column is the 3-tap filter of [top-left, T0, T1, T2, T3] / [T0..T3, T4].
        byte a = d[o - Bps - 1], b = d[o - Bps], c = d[o - Bps + 1], e = d[o - Bps + 2], f = d[o - Bps + 3], g = d[o - Bps + 4];
        // v3 uses T4, the first above-right pixel, so this mode also depends on that pixel.
        byte v0 = Avg3(a, b, c), v1 = Avg3(b, c, e), v2 = Avg3(c, e, f), v3 = Avg3(e, f, g);
        for (int y = 0; y < 4; y++)
        {
            Put(d, o, 0, y, v0); Put(d, o, 1, y, v1); Put(d, o, 2, y, v2); Put(d, o, 3, y, v3);
        }
    }

    private static void He4(byte[] d, int o)
    {
        // Each row is the 3-tap filter of [L-1, L0, L1, L2, L3, L3] along the left column.
        byte a = d[o - 1 - Bps], l0 = d[o - 1], l1 = d[o - 1 + Bps], l2 = d[o - 1 + 2 * Bps], l3 = d[o - 1 + 3 * Bps];
        FillRow(d, o, 0, Avg3(a, l0, l1));
        FillRow(d, o, 1, Avg3(l0, l1, l2));
        FillRow(d, o, 2, Avg3(l1, l2, l3));
        // L3 appears twice because no pixel below the left column is read.
        FillRow(d, o, 3, Avg3(l2, l3, l3));
    }

    private static void FillRow(byte[] d, int o, int yRow, byte v)
    {
        int b = o + yRow * Bps;
        d[b] = v; d[b + 1] = v; d[b + 2] = v; d[b + 3] = v;
    }

    /// <summary>
    /// Each down-right diagonal (constant x - y) shares one value. The values are filtered along
    /// the left column, up through the corner and into the top row.
    /// </summary>
    private static void Rd4(byte[] d, int o)
    {
        int l0 = Left(d, o, 0), l1 = Left(d, o, 1), l2 = Left(d, o, 2), l3 = Left(d, o, 3), t = d[o - 1 - Bps], t0 = Top(d, o, 0), t1 = Top(d, o, 1), t2 = Top(d, o, 2), t3 = Top(d, o, 3);
        Put(d, o, 0, 3, Avg3(l1, l2, l3));
        byte v = Avg3(l0, l1, l2); Put(d, o, 1, 3, v); Put(d, o, 0, 2, v);
        v = Avg3(t, l0, l1); Put(d, o, 2, 3, v); Put(d, o, 1, 2, v); Put(d, o, 0, 1, v);
        v = Avg3(t0, t, l0); Put(d, o, 3, 3, v); Put(d, o, 2, 2, v); Put(d, o, 1, 1, v); Put(d, o, 0, 0, v);
        v = Avg3(t1, t0, t); Put(d, o, 3, 2, v); Put(d, o, 2, 1, v); Put(d, o, 1, 0, v);
        v = Avg3(t2, t1, t0); Put(d, o, 3, 1, v); Put(d, o, 2, 0, v);
        Put(d, o, 3, 0, Avg3(t3, t2, t1));
    }

    private static void Ld4(byte[] d, int o)
    {
        int t0 = Top(d, o, 0), t1 = Top(d, o, 1), t2 = Top(d, o, 2), t3 = Top(d, o, 3), t4 = Top(d, o, 4), t5 = Top(d, o, 5), t6 = Top(d, o, 6), t7 = Top(d, o, 7);
        Put(d, o, 0, 0, Avg3(t0, t1, t2));
        byte v = Avg3(t1, t2, t3); Put(d, o, 1, 0, v); Put(d, o, 0, 1, v);
        v = Avg3(t2, t3, t4); Put(d, o, 2, 0, v); Put(d, o, 1, 1, v); Put(d, o, 0, 2, v);
        v = Avg3(t3, t4, t5); Put(d, o, 3, 0, v); Put(d, o, 2, 1, v); Put(d, o, 1, 2, v); Put(d, o, 0, 3, v);
        v = Avg3(t4, t5, t6); Put(d, o, 3, 1, v); Put(d, o, 2, 2, v); Put(d, o, 1, 3, v);
        v = Avg3(t5, t6, t7); Put(d, o, 3, 2, v); Put(d, o, 2, 3, v);
        // T7 is repeated because nothing past the eighth top pixel is read.
        Put(d, o, 3, 3, Avg3(t6, t7, t7));
    }

    /// <summary>
    /// Rows 0 and 2 use two-tap averages of the corner and top row, and rows 1 and 3 use three-tap
    /// ones. Row 2 repeats row 0, and row 3 repeats row 1, each shifted one column right; the freed
    /// column 0 is filtered from the left column. L3 is not read.
    /// </summary>
    private static void Vr4(byte[] d, int o)
    {
        int l0 = Left(d, o, 0), l1 = Left(d, o, 1), l2 = Left(d, o, 2), t = d[o - 1 - Bps];
        int t0 = Top(d, o, 0), t1 = Top(d, o, 1), t2 = Top(d, o, 2), t3 = Top(d, o, 3);
        byte v = Avg2(t, t0); Put(d, o, 0, 0, v); Put(d, o, 1, 2, v);
        v = Avg2(t0, t1); Put(d, o, 1, 0, v); Put(d, o, 2, 2, v);
        v = Avg2(t1, t2); Put(d, o, 2, 0, v); Put(d, o, 3, 2, v);
        Put(d, o, 3, 0, Avg2(t2, t3));
        Put(d, o, 0, 3, Avg3(l2, l1, l0));
        Put(d, o, 0, 2, Avg3(l1, l0, t));
        v = Avg3(l0, t, t0); Put(d, o, 0, 1, v); Put(d, o, 1, 3, v);
        v = Avg3(t, t0, t1); Put(d, o, 1, 1, v); Put(d, o, 2, 3, v);
        v = Avg3(t0, t1, t2); Put(d, o, 2, 1, v); Put(d, o, 3, 3, v);
        Put(d, o, 3, 1, Avg3(t1, t2, t3));
    }

    /// <summary>
    /// Rows 2 and 3 repeat rows 0 and 1 shifted one column left. The exceptions are their last
    /// pixels, which take Avg3(T4, T5, T6) and Avg3(T5, T6, T7).
    /// </summary>
    private static void Vl4(byte[] d, int o)
    {
        int t0 = Top(d, o, 0), t1 = Top(d, o, 1), t2 = Top(d, o, 2), t3 = Top(d, o, 3), t4 = Top(d, o, 4), t5 = Top(d, o, 5), t6 = Top(d, o, 6), t7 = Top(d, o, 7);
        Put(d, o, 0, 0, Avg2(t0, t1));
        byte v = Avg2(t1, t2); Put(d, o, 1, 0, v); Put(d, o, 0, 2, v);
        v = Avg2(t2, t3); Put(d, o, 2, 0, v); Put(d, o, 1, 2, v);
        v = Avg2(t3, t4); Put(d, o, 3, 0, v); Put(d, o, 2, 2, v);
        Put(d, o, 0, 1, Avg3(t0, t1, t2));
        v = Avg3(t1, t2, t3); Put(d, o, 1, 1, v); Put(d, o, 0, 3, v);
        v = Avg3(t2, t3, t4); Put(d, o, 2, 1, v); Put(d, o, 1, 3, v);
        v = Avg3(t3, t4, t5); Put(d, o, 3, 1, v); Put(d, o, 2, 3, v);
        Put(d, o, 3, 2, Avg3(t4, t5, t6));
        Put(d, o, 3, 3, Avg3(t5, t6, t7));
    }

    /// <summary>
    /// Only the left column is read. Every pixel beyond the filtered sequence takes L3 unchanged,
    /// since no pixel below it is read.
    /// </summary>
    private static void Hu4(byte[] d, int o)
    {
        int l0 = Left(d, o, 0), l1 = Left(d, o, 1), l2 = Left(d, o, 2), l3 = Left(d, o, 3);
        Put(d, o, 0, 0, Avg2(l0, l1));
        byte v = Avg2(l1, l2); Put(d, o, 2, 0, v); Put(d, o, 0, 1, v);
        v = Avg2(l2, l3); Put(d, o, 2, 1, v); Put(d, o, 0, 2, v);
        Put(d, o, 1, 0, Avg3(l0, l1, l2));
        v = Avg3(l1, l2, l3); Put(d, o, 3, 0, v); Put(d, o, 1, 1, v);
        v = Avg3(l2, l3, l3); Put(d, o, 3, 1, v); Put(d, o, 1, 2, v);
        Put(d, o, 3, 2, (byte)l3); Put(d, o, 2, 2, (byte)l3); Put(d, o, 0, 3, (byte)l3); Put(d, o, 1, 3, (byte)l3); Put(d, o, 2, 3, (byte)l3); Put(d, o, 3, 3, (byte)l3);
    }

    /// <summary>
    /// This is the transpose of Vr4: swapping x with y and the top row with the left column turns
    /// one into the other. So T3 is not read here, just as L3 is not read in Vr4.
    /// </summary>
    private static void Hd4(byte[] d, int o)
    {
        int l0 = Left(d, o, 0), l1 = Left(d, o, 1), l2 = Left(d, o, 2), l3 = Left(d, o, 3), t = d[o - 1 - Bps], t0 = Top(d, o, 0), t1 = Top(d, o, 1), t2 = Top(d, o, 2);
        byte v = Avg2(l0, t); Put(d, o, 0, 0, v); Put(d, o, 2, 1, v);
        v = Avg2(l1, l0); Put(d, o, 0, 1, v); Put(d, o, 2, 2, v);
        v = Avg2(l2, l1); Put(d, o, 0, 2, v); Put(d, o, 2, 3, v);
        Put(d, o, 0, 3, Avg2(l3, l2));
        Put(d, o, 3, 0, Avg3(t0, t1, t2));
        Put(d, o, 2, 0, Avg3(t, t0, t1));
        v = Avg3(l0, t, t0); Put(d, o, 1, 0, v); Put(d, o, 3, 1, v);
        v = Avg3(l1, l0, t); Put(d, o, 1, 1, v); Put(d, o, 3, 2, v);
        v = Avg3(l2, l1, l0); Put(d, o, 1, 2, v); Put(d, o, 3, 3, v);
        Put(d, o, 1, 3, Avg3(l3, l2, l1));
    }
}

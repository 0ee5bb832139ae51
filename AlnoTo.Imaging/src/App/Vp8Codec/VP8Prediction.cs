// RFC 6386 Section 12: Intra-frame prediction modes.

using System;

namespace App.Vp8Codec;

/// <summary>
/// Intra prediction of 16×16 luma, 8×8 chroma and 4×4 luma sub-blocks
/// in a work buffer with a row stride of 32 bytes.
/// </summary>
internal static class IntraPredictor
{
    /// <summary>
    /// Row pitch of the work buffer. Every offset below uses this pitch written as the literal 32:
    /// dst - 32 is the pixel directly above dst, dst - 1 the one to its left and dst - 33 the
    /// top-left corner. A block must therefore sit at least one row down and one column in.
    /// </summary>
    private const int Stride = 32;
    private const int ChromaDcShift = 4;
    private const int LumaDcShift = 5;

    /// <summary>
    /// Any value outside 0..255 has a bit set above the low eight, and negative values have them
    /// through their sign bits, so one mask test catches both ends and the sign then picks the
    /// limit. For example, 300 gives 255, -5 gives 0 and 77 stays 77.
    /// </summary>
    public static byte Clamp(int value)
    {
        if ((value & ~0xFF) != 0)
        {
            return value >= 0 ? (byte)255 : (byte)0;
        }

        return (byte)value;
    }

    private static void FillRow(byte[] yuv, int offset, byte value, int length)
    {
        for (int i = 0; i < length; i++)
        {
            yuv[offset + i] = value;
        }
    }

    /// <summary>DC = 0, TM = 1, V = 2, H = 3, DC without top = 4, DC without left = 5.</summary>
    public static void PredictMb16(int mode, byte[] yuv, int yuvDst)
    {
        // Mode numbers outside 0..5, negative ones included, fill the whole 16×16 block with 128
        // instead of predicting from neighbours.
        switch (mode)
        {
            case 0: PredDC16(yuv, yuvDst); break;
            case 1: PredTM(yuv, yuvDst, 16); break;
            case 2: PredV16(yuv, yuvDst); break;
            case 3: PredH16(yuv, yuvDst); break;
            case 4: PredDC16NoTop(yuv, yuvDst); break;
            case 5: PredDC16NoLeft(yuv, yuvDst); break;
            default: FillBlock(yuv, yuvDst, (byte)128, 16); break;
        }
    }

    /// <summary>DC = 0, TM = 1, V = 2, H = 3, DC without top = 4, DC without left = 5.</summary>
    public static void PredictMb8(int mode, byte[] yuv, int yuvDst)
    {
        // As for 16×16, any mode other than 0..5 fills the 8×8 block with 128.
        switch (mode)
        {
            case 0: PredDC8(yuv, yuvDst); break;
            case 1: PredTM(yuv, yuvDst, 8); break;
            case 2: PredV8(yuv, yuvDst); break;
            case 3: PredH8(yuv, yuvDst); break;
            case 4: PredDC8NoTop(yuv, yuvDst); break;
            case 5: PredDC8NoLeft(yuv, yuvDst); break;
            default: FillBlock(yuv, yuvDst, (byte)128, 8); break;
        }
    }

    /// <summary>DC = 0, TM = 1, VE = 2, HE = 3, RD = 4, VR = 5, LD = 6, VL = 7, HD = 8, HU = otherwise.</summary>
    public static void PredictSub4(int mode, byte[] yuv, int yuvDst)
    {
        // Here there is no fixed-value fallback: every mode outside 0..8, whether negative or
        // above 8, takes the horizontal-up path.
        switch (mode)
        {
            case 0: PredDC4(yuv, yuvDst); break;
            case 1: PredTM(yuv, yuvDst, 4); break;
            case 2: PredVE4(yuv, yuvDst); break;
            case 3: PredHE4(yuv, yuvDst); break;
            case 4: PredRD4(yuv, yuvDst); break;
            case 5: PredVR4(yuv, yuvDst); break;
            case 6: PredLD4(yuv, yuvDst); break;
            case 7: PredVL4(yuv, yuvDst); break;
            case 8: PredHD4(yuv, yuvDst); break;
            default: PredHU4(yuv, yuvDst); break;
        }
    }

    /// <summary>
    /// Each pixel is its top neighbour plus its left neighbour minus the top-left corner, saturated
    /// by Clamp. With top 100, left 90 and corner 80 the pixel becomes 110; with top 250, left 40
    /// and corner 10 the sum 280 clamps to 255. Only the row above, the left column and the corner
    /// are read, so the writes never feed back into later pixels.
    /// </summary>
    private static void PredTM(byte[] yuv, int dst, int size)
    {
        byte topLeft = yuv[dst - 32 - 1];
        for (int j = 0; j < size; j++)
        {
            byte leftVal = yuv[dst - 1 + j * 32];
            for (int i = 0; i < size; i++)
            {
                yuv[dst + i + j * 32] = Clamp(yuv[dst - 32 + i] + leftVal - topLeft);
            }
        }
    }

    private static void PredV16(byte[] yuv, int dst)
    {
        // Copy row above down
        for (int j = 0; j < 16; j++)
        {
            // Every copy reads the original row above, never a row written in an earlier pass, so
            // all 16 rows end up equal to it.
            Array.Copy(yuv, dst - 32, yuv, dst + j * 32, 16);
        }
    }

    private static void PredH16(byte[] yuv, int dst)
    {
        for (int j = 0; j < 16; j++)
        {
            // Each row takes its own left neighbour. That column lies outside the block, so the
            // fills cannot change later reads.
            FillRow(yuv, dst + j * 32, yuv[dst + j * 32 - 1], 16);
        }
    }

    /// <summary>
    /// Writes size rows of size pixels at the buffer pitch and leaves the rest of each 32-byte row
    /// untouched.
    /// </summary>
    private static void FillBlock(byte[] yuv, int dst, byte value, int size)
    {
        for (int j = 0; j < size; j++)
        {
            FillRow(yuv, dst + j * 32, value, size);
        }
    }

    private static void PredDC16(byte[] yuv, int dst)
    {
        // The 32 neighbours, 16 to the left and 16 above, are summed with a starting bias of 16,
        // half the divisor, so the shift by 5 rounds to nearest. All-100 neighbours give (3200 +
        // 16) >> 5 = 100. The maximum, 32 × 255 + 16, still shifts to 255, so the byte cast cannot
        // wrap.
        int dc = 16;
        for (int j = 0; j < 16; j++)
        {
            dc += yuv[dst - 1 + j * 32] + yuv[dst + j - 32];
        }

        FillBlock(yuv, dst, (byte)(dc >> 5), 16);
    }

    private static void PredDC16NoTop(byte[] yuv, int dst)
    {
        // Only the 16 left pixels are averaged, and bias 8 with shift 4 divides by 16 with
        // rounding. Left values alternating between 10 and 11 give (168 + 8) >> 4 = 11.
        int dc = 8;
        for (int j = 0; j < 16; j++)
        {
            dc += yuv[dst - 1 + j * 32];
        }

        FillBlock(yuv, dst, (byte)(dc >> 4), 16);
    }

    private static void PredDC16NoLeft(byte[] yuv, int dst)
    {
        // This mirrors the no-top case, using the 16 pixels of the row above with the same bias
        // and shift.
        int dc = 8;
        for (int i = 0; i < 16; i++)
        {
            dc += yuv[dst + i - 32];
        }

        FillBlock(yuv, dst, (byte)(dc >> 4), 16);
    }

    private static void PredV8(byte[] yuv, int dst)
    {
        for (int j = 0; j < 8; j++)
        {
            Array.Copy(yuv, dst - 32, yuv, dst + j * 32, 8);
        }
    }

    private static void PredH8(byte[] yuv, int dst)
    {
        for (int j = 0; j < 8; j++)
        {
            FillRow(yuv, dst + j * 32, yuv[dst + j * 32 - 1], 8);
        }
    }

    private static void PredDC8(byte[] yuv, int dst)
    {
        // Chroma DC takes 8 top and 8 left pixels, 16 samples in all, so bias 8 and shift 4 give
        // the rounded mean.
        int dc = 8;
        for (int i = 0; i < 8; i++)
        {
            dc += yuv[dst + i - 32] + yuv[dst - 1 + i * 32];
        }

        FillBlock(yuv, dst, (byte)(dc >> 4), 8);
    }

    private static void PredDC8NoTop(byte[] yuv, int dst)
    {
        // With eight left samples only, bias 4 and shift 3 divide by 8 with rounding.
        int dc = 4;
        for (int j = 0; j < 8; j++)
        {
            dc += yuv[dst - 1 + j * 32];
        }

        FillBlock(yuv, dst, (byte)(dc >> 3), 8);
    }

    private static void PredDC8NoLeft(byte[] yuv, int dst)
    {
        // Eight samples from the row above are averaged with the same bias 4 and shift 3.
        int dc = 4;
        for (int i = 0; i < 8; i++)
        {
            dc += yuv[dst + i - 32];
        }

        FillBlock(yuv, dst, (byte)(dc >> 3), 8);
    }

    private static byte Avg3(int a, int b, int c)
    {
        // This is 1-2-1 smoothing divided by 4 with rounding: Avg3(10, 20, 40) = (10 + 40 + 40 +
        // 2) >> 2 = 23. Byte inputs keep the result within 0..255.
        return (byte)((a + 2 * b + c + 2) >> 2);
    }

    private static byte Avg2(int a, int b)
    {
        // Halves round up: Avg2(10, 13) = 24 >> 1 = 12.
        return (byte)((a + b + 1) >> 1);
    }

    private static void SetPixel(byte[] yuv, int dst, int x, int y, byte val)
    {
        // x is the column and y the row inside the block, so (3, 0) is the top-right pixel.
        yuv[dst + x + y * 32] = val;
    }

    private static int Top(byte[] yuv, int dst, int x)
    {
        // x may go past 3 into the pixels above and to the right of the block; the LD and VL modes
        // read up to x = 7.
        return yuv[dst + x - 32];
    }

    private static int Left(byte[] yuv, int dst, int y)
    {
        return yuv[dst - 1 + y * 32];
    }

    private static void FillRow4(byte[] yuv, int dst, int row, byte value)
    {
        int offset = dst + row * 32;
        yuv[offset] = value;
        yuv[offset + 1] = value;
        yuv[offset + 2] = value;
        yuv[offset + 3] = value;
    }

    private static void PredDC4(byte[] yuv, int dst)
    {
        // Four top and four left samples with bias 4 and shift 3 give the rounded mean of eight.
        int dc = 4;
        for (int i = 0; i < 4; i++)
        {
            dc += yuv[dst + i - 32] + yuv[dst - 1 + i * 32];
        }

        dc >>= 3;
        for (int j = 0; j < 4; j++)
        {
            FillRow(yuv, dst + j * 32, (byte)dc, 4);
        }
    }

    private static void PredVE4(byte[] yuv, int dst)
    {
        // Column 3 reaches t4, the first pixel above and to the right of the block, so that pixel
        // is read as well.
        byte tl = yuv[dst - 32 - 1];
        byte t0 = yuv[dst - 32];
        byte t1 = yuv[dst - 32 + 1];
        byte t2 = yuv[dst - 32 + 2];
        byte t3 = yuv[dst - 32 + 3];
        byte t4 = yuv[dst - 32 + 4];

        // The row above is smoothed with Avg3 before being copied down, so each column mixes in
        // its horizontal neighbours.
        byte v0 = Avg3(tl, t0, t1);
        byte v1 = Avg3(t0, t1, t2);
        byte v2 = Avg3(t1, t2, t3);
        byte v3 = Avg3(t2, t3, t4);

        for (int j = 0; j < 4; j++)
        {
            SetPixel(yuv, dst, 0, j, v0);
            SetPixel(yuv, dst, 1, j, v1);
            SetPixel(yuv, dst, 2, j, v2);
            SetPixel(yuv, dst, 3, j, v3);
        }
    }

    private static void PredHE4(byte[] yuv, int dst)
    {
        byte tl = yuv[dst - 1 - 32];
        byte l0 = yuv[dst - 1];
        byte l1 = yuv[dst - 1 + 32];
        byte l2 = yuv[dst - 1 + 64];
        byte l3 = yuv[dst - 1 + 96];

        FillRow4(yuv, dst, 0, Avg3(tl, l0, l1));
        FillRow4(yuv, dst, 1, Avg3(l0, l1, l2));
        FillRow4(yuv, dst, 2, Avg3(l1, l2, l3));
        // The last row has no left sample below l3, so l3 is repeated as the third tap.
        FillRow4(yuv, dst, 3, Avg3(l2, l3, l3));
    }

    /// <summary>
    /// Pixels with the same x - y share a value taken from the edge that runs up the left column,
    /// through the corner and along the top row. The main diagonal (0,0) to (3,3) gets Avg3(t0, tl,
    /// l0); (0,3) uses only left samples and (3,0) only top ones.
    /// </summary>
    private static void PredRD4(byte[] yuv, int dst)
    {
        int l0 = Left(yuv, dst, 0);
        int l1 = Left(yuv, dst, 1);
        int l2 = Left(yuv, dst, 2);
        int l3 = Left(yuv, dst, 3);
        int tl = yuv[dst - 1 - 32];
        int t0 = Top(yuv, dst, 0);
        int t1 = Top(yuv, dst, 1);
        int t2 = Top(yuv, dst, 2);
        int t3 = Top(yuv, dst, 3);

        SetPixel(yuv, dst, 0, 3, Avg3(l1, l2, l3));
        byte v = Avg3(l0, l1, l2);
        SetPixel(yuv, dst, 1, 3, v);
        SetPixel(yuv, dst, 0, 2, v);
        v = Avg3(tl, l0, l1);
        SetPixel(yuv, dst, 2, 3, v);
        SetPixel(yuv, dst, 1, 2, v);
        SetPixel(yuv, dst, 0, 1, v);
        v = Avg3(t0, tl, l0);
        SetPixel(yuv, dst, 3, 3, v);
        SetPixel(yuv, dst, 2, 2, v);
        SetPixel(yuv, dst, 1, 1, v);
        SetPixel(yuv, dst, 0, 0, v);
        v = Avg3(t1, t0, tl);
        SetPixel(yuv, dst, 3, 2, v);
        SetPixel(yuv, dst, 2, 1, v);
        SetPixel(yuv, dst, 1, 0, v);
        v = Avg3(t2, t1, t0);
        SetPixel(yuv, dst, 3, 1, v);
        SetPixel(yuv, dst, 2, 0, v);
        SetPixel(yuv, dst, 3, 0, Avg3(t3, t2, t1));
    }

    /// <summary>
    /// Pixels with the same x + y = k share Avg3(t[k], t[k+1], t[k+2]) from the row above, so eight
    /// top pixels are read, four of them above-right. At (3,3), where k = 6, t7 is repeated because
    /// no t8 is read.
    /// </summary>
    private static void PredLD4(byte[] yuv, int dst)
    {
        int t0 = Top(yuv, dst, 0);
        int t1 = Top(yuv, dst, 1);
        int t2 = Top(yuv, dst, 2);
        int t3 = Top(yuv, dst, 3);
        int t4 = Top(yuv, dst, 4);
        int t5 = Top(yuv, dst, 5);
        int t6 = Top(yuv, dst, 6);
        int t7 = Top(yuv, dst, 7);

        SetPixel(yuv, dst, 0, 0, Avg3(t0, t1, t2));
        byte v = Avg3(t1, t2, t3);
        SetPixel(yuv, dst, 1, 0, v);
        SetPixel(yuv, dst, 0, 1, v);
        v = Avg3(t2, t3, t4);
        SetPixel(yuv, dst, 2, 0, v);
        SetPixel(yuv, dst, 1, 1, v);
        SetPixel(yuv, dst, 0, 2, v);
        v = Avg3(t3, t4, t5);
        SetPixel(yuv, dst, 3, 0, v);
        SetPixel(yuv, dst, 2, 1, v);
        SetPixel(yuv, dst, 1, 2, v);
        SetPixel(yuv, dst, 0, 3, v);
        v = Avg3(t4, t5, t6);
        SetPixel(yuv, dst, 3, 1, v);
        SetPixel(yuv, dst, 2, 2, v);
        SetPixel(yuv, dst, 1, 3, v);
        v = Avg3(t5, t6, t7);
        SetPixel(yuv, dst, 3, 2, v);
        SetPixel(yuv, dst, 2, 3, v);
        SetPixel(yuv, dst, 3, 3, Avg3(t6, t7, t7));
    }

    /// <summary>
    /// Rows 0 and 2 hold two-tap averages of the top edge, with row 2 shifted one column right.
    /// Rows 1 and 3 do the same with three-tap averages. The column-0 pixels of rows 2 and 3 use
    /// left samples, and l3 is never read.
    /// </summary>
    private static void PredVR4(byte[] yuv, int dst)
    {
        int l0 = Left(yuv, dst, 0);
        int l1 = Left(yuv, dst, 1);
        int l2 = Left(yuv, dst, 2);
        int tl = yuv[dst - 1 - 32];
        int t0 = Top(yuv, dst, 0);
        int t1 = Top(yuv, dst, 1);
        int t2 = Top(yuv, dst, 2);
        int t3 = Top(yuv, dst, 3);

        byte v = Avg2(tl, t0);
        SetPixel(yuv, dst, 0, 0, v);
        SetPixel(yuv, dst, 1, 2, v);
        v = Avg2(t0, t1);
        SetPixel(yuv, dst, 1, 0, v);
        SetPixel(yuv, dst, 2, 2, v);
        v = Avg2(t1, t2);
        SetPixel(yuv, dst, 2, 0, v);
        SetPixel(yuv, dst, 3, 2, v);
        SetPixel(yuv, dst, 3, 0, Avg2(t2, t3));
        SetPixel(yuv, dst, 0, 3, Avg3(l2, l1, l0));
        SetPixel(yuv, dst, 0, 2, Avg3(l1, l0, tl));
        v = Avg3(l0, tl, t0);
        SetPixel(yuv, dst, 0, 1, v);
        SetPixel(yuv, dst, 1, 3, v);
        v = Avg3(tl, t0, t1);
        SetPixel(yuv, dst, 1, 1, v);
        SetPixel(yuv, dst, 2, 3, v);
        v = Avg3(t0, t1, t2);
        SetPixel(yuv, dst, 2, 1, v);
        SetPixel(yuv, dst, 3, 3, v);
        SetPixel(yuv, dst, 3, 1, Avg3(t1, t2, t3));
    }

    /// <summary>
    /// Row 0 holds Avg2 of adjacent top pixels, and row 2 repeats those values one column further
    /// left. Rows 1 and 3 do the same with Avg3. The pixels at (3,2) and (3,3) break the pattern
    /// and take their own three-tap values from t4..t7.
    /// </summary>
    private static void PredVL4(byte[] yuv, int dst)
    {
        int t0 = Top(yuv, dst, 0);
        int t1 = Top(yuv, dst, 1);
        int t2 = Top(yuv, dst, 2);
        int t3 = Top(yuv, dst, 3);
        int t4 = Top(yuv, dst, 4);
        int t5 = Top(yuv, dst, 5);
        int t6 = Top(yuv, dst, 6);
        int t7 = Top(yuv, dst, 7);

        SetPixel(yuv, dst, 0, 0, Avg2(t0, t1));
        byte v = Avg2(t1, t2);
        SetPixel(yuv, dst, 1, 0, v);
        SetPixel(yuv, dst, 0, 2, v);
        v = Avg2(t2, t3);
        SetPixel(yuv, dst, 2, 0, v);
        SetPixel(yuv, dst, 1, 2, v);
        v = Avg2(t3, t4);
        SetPixel(yuv, dst, 3, 0, v);
        SetPixel(yuv, dst, 2, 2, v);
        SetPixel(yuv, dst, 0, 1, Avg3(t0, t1, t2));
        v = Avg3(t1, t2, t3);
        SetPixel(yuv, dst, 1, 1, v);
        SetPixel(yuv, dst, 0, 3, v);
        v = Avg3(t2, t3, t4);
        SetPixel(yuv, dst, 2, 1, v);
        SetPixel(yuv, dst, 1, 3, v);
        v = Avg3(t3, t4, t5);
        SetPixel(yuv, dst, 3, 1, v);
        SetPixel(yuv, dst, 2, 3, v);
        SetPixel(yuv, dst, 3, 2, Avg3(t4, t5, t6));
        SetPixel(yuv, dst, 3, 3, Avg3(t5, t6, t7));
    }

    /// <summary>
    /// Only the left column is read. Each row is the row above shifted two columns left, with the
    /// next pair of averages entering from the right. Once l3 is reached, the remaining six pixels
    /// are plain copies of l3.
    /// </summary>
    private static void PredHU4(byte[] yuv, int dst)
    {
        int l0 = Left(yuv, dst, 0);
        int l1 = Left(yuv, dst, 1);
        int l2 = Left(yuv, dst, 2);
        int l3 = Left(yuv, dst, 3);

        SetPixel(yuv, dst, 0, 0, Avg2(l0, l1));
        byte v = Avg2(l1, l2);
        SetPixel(yuv, dst, 2, 0, v);
        SetPixel(yuv, dst, 0, 1, v);
        v = Avg2(l2, l3);
        SetPixel(yuv, dst, 2, 1, v);
        SetPixel(yuv, dst, 0, 2, v);
        SetPixel(yuv, dst, 1, 0, Avg3(l0, l1, l2));
        v = Avg3(l1, l2, l3);
        SetPixel(yuv, dst, 3, 0, v);
        SetPixel(yuv, dst, 1, 1, v);
        v = Avg3(l2, l3, l3);
        SetPixel(yuv, dst, 3, 1, v);
        SetPixel(yuv, dst, 1, 2, v);
        SetPixel(yuv, dst, 3, 2, (byte)l3);
        SetPixel(yuv, dst, 2, 2, (byte)l3);
        SetPixel(yuv, dst, 0, 3, (byte)l3);
        SetPixel(yuv, dst, 1, 3, (byte)l3);
        SetPixel(yuv, dst, 2, 3, (byte)l3);
        SetPixel(yuv, dst, 3, 3, (byte)l3);
    }

    /// <summary>
    /// Column 0 holds Avg2 of adjacent left pixels going down, and column 2 repeats them one row
    /// lower. Columns 1 and 3 do the same with Avg3 values. Only (2,0) and (3,0) come from the top
    /// row alone, and t3 is never read.
    /// </summary>
    private static void PredHD4(byte[] yuv, int dst)
    {
        int l0 = Left(yuv, dst, 0);
        int l1 = Left(yuv, dst, 1);
        int l2 = Left(yuv, dst, 2);
        int l3 = Left(yuv, dst, 3);
        int tl = yuv[dst - 1 - 32];
        int t0 = Top(yuv, dst, 0);
        int t1 = Top(yuv, dst, 1);
        int t2 = Top(yuv, dst, 2);

        byte v = Avg2(l0, tl);
        SetPixel(yuv, dst, 0, 0, v);
        SetPixel(yuv, dst, 2, 1, v);
        v = Avg2(l1, l0);
        SetPixel(yuv, dst, 0, 1, v);
        SetPixel(yuv, dst, 2, 2, v);
        v = Avg2(l2, l1);
        SetPixel(yuv, dst, 0, 2, v);
        SetPixel(yuv, dst, 2, 3, v);
        SetPixel(yuv, dst, 0, 3, Avg2(l3, l2));
        SetPixel(yuv, dst, 3, 0, Avg3(t0, t1, t2));
        SetPixel(yuv, dst, 2, 0, Avg3(tl, t0, t1));
        v = Avg3(l0, tl, t0);
        SetPixel(yuv, dst, 1, 0, v);
        SetPixel(yuv, dst, 3, 1, v);
        v = Avg3(l1, l0, tl);
        SetPixel(yuv, dst, 1, 1, v);
        SetPixel(yuv, dst, 3, 2, v);
        v = Avg3(l2, l1, l0);
        SetPixel(yuv, dst, 1, 2, v);
        SetPixel(yuv, dst, 3, 3, v);
        SetPixel(yuv, dst, 1, 3, Avg3(l3, l2, l1));
    }
}

/// <summary>
/// 4×4 transforms and quantization for coefficient coding.
/// </summary>
internal static class ResidualTransform
{
    /// <summary>
    /// 4×4 forward DCT of the difference between source and prediction.
    /// </summary>
    public static void ForwardDct4(byte[] src, int srcOffset, int srcStride,
        byte[] pred, int predOffset, int predStride, short[] output, int outOffset)
    {
        Span<int> tmp = stackalloc int[16];

        // Vertical pass (columns)
        for (int i = 0; i < 4; i++)
        {
            // Each iteration takes row i of the four residuals, source minus prediction, each in
            // -255..255. The separate strides let the source and the prediction use different
            // layouts.
            int srcIdx = srcOffset + i * srcStride;
            int predIdx = predOffset + i * predStride;
            int d0 = src[srcIdx] - pred[predIdx];
            int d1 = src[srcIdx + 1] - pred[predIdx + 1];
            int d2 = src[srcIdx + 2] - pred[predIdx + 2];
            int d3 = src[srcIdx + 3] - pred[predIdx + 3];

            // Sums and differences of the mirrored pairs separate the even frequencies from the
            // odd ones.
            int a0 = d0 + d3;
            int a1 = d1 + d2;
            int a2 = d1 - d2;
            int a3 = d0 - d3;

            // The even terms are scaled by 8 to keep precision for the second pass. The odd terms
            // use the 2217 and 5352 multipliers with rounding constants and a shift of 9. All four
            // are stored along row i of tmp.
            tmp[i * 4] = (a0 + a1) * 8;
            tmp[1 + i * 4] = (a2 * 2217 + a3 * 5352 + 1812) >> 9;
            tmp[2 + i * 4] = (a0 - a1) * 8;
            tmp[3 + i * 4] = (a3 * 2217 - a2 * 5352 + 937) >> 9;
        }

        // Horizontal pass (rows)
        for (int i = 0; i < 4; i++)
        {
            // The second pass combines entry i of each first-pass row and writes column i of
            // output. If every residual is 1, each row's even term is 32, so output[0] = (64 + 64
            // + 7) >> 4 = 8.
            int a0 = tmp[i] + tmp[12 + i];
            int a1 = tmp[4 + i] + tmp[8 + i];
            int a2 = tmp[4 + i] - tmp[8 + i];
            int a3 = tmp[i] - tmp[12 + i];

            output[outOffset + i] = (short)((a0 + a1 + 7) >> 4);
            // The offsets 12000 and 51000 with a shift of 16 remove the multiplier scaling; this
            // output also gets 1 added whenever a3 is non-zero.
            output[outOffset + 4 + i] = (short)(((a2 * 2217 + a3 * 5352 + 12000) >> 16) + (a3 != 0 ? 1 : 0));
            output[outOffset + 8 + i] = (short)((a0 - a1 + 7) >> 4);
            output[outOffset + 12 + i] = (short)((a3 * 2217 - a2 * 5352 + 51000) >> 16);
        }
    }

    /// <summary>
    /// 4×4 inverse Walsh-Hadamard transform.
    /// </summary>
    public static void InverseWalsh4(ReadOnlySpan<short> input, Span<short> output)
    {
        Span<int> tmp = stackalloc int[16];

        // Vertical pass (columns)
        for (int i = 0; i < 4; i++)
        {
            // The first pass combines column i of the input, entries i, 4+i, 8+i and 12+i, and
            // writes its four results back down column i of tmp, using only sums and differences.
            short in0 = input[i];
            short in1 = input[4 + i];
            short in2 = input[8 + i];
            short in3 = input[12 + i];

            int a = in0 + in3;
            int b = in1 + in2;
            int c = in1 - in2;
            int d = in0 - in3;

            tmp[i] = a + b;
            tmp[4 + i] = d + c;
            tmp[8 + i] = a - b;
            tmp[12 + i] = d - c;
        }

        // Horizontal pass (rows)
        for (int i = 0; i < 4; i++)
        {
            // The second pass reads row i of tmp and writes row i of output. With input[0] = 8 and
            // everything else zero, column 0 of tmp is all 8, so each row gives e = h = 8 and f =
            // g = 0, and all 16 outputs are (8 + 3) >> 3 = 1.
            int a = tmp[i * 4];
            int b = tmp[i * 4 + 1];
            int c = tmp[i * 4 + 2];
            int d = tmp[i * 4 + 3];

            int e = a + d;
            int f = b + c;
            int g = b - c;
            int h = a - d;

            // >> on a negative int is an arithmetic shift, so negative sums round toward minus
            // infinity: -12 gives -2. If input[0] = 2 and all else is zero, every output is 0.
            output[i * 4] = (short)((e + f + 3) >> 3);
            output[i * 4 + 1] = (short)((h + g + 3) >> 3);
            output[i * 4 + 2] = (short)((e - f + 3) >> 3);
            output[i * 4 + 3] = (short)((h - g + 3) >> 3);
        }
    }

    /// <summary>
    /// Quantizes a 4×4 block in zigzag order, starting at <paramref name="firstCoeff"/>.
    /// The DC step applies to position 0, the AC step to all others.
    /// The coefficients are replaced by their dequantized values.
    /// Returns the index of the last non-zero level plus one.
    /// </summary>
    public static int Quantize(
        short[] coeffs, int coeffsOffset,
        Span<short> quantized,
        int dcDequant, int acDequant, int firstCoeff)
    {
        // Starting one below firstCoeff means an all-zero block returns firstCoeff itself: 0 when
        // scanning starts at DC, 1 when position 0 is skipped.
        int lastNonZero = firstCoeff - 1;

        // Clear output
        for (int n = 0; n < 16; n++) quantized[n] = 0;

        // quantized is indexed by scan position j and needs at least 16 entries. coeffs is read
        // and rewritten at the raster position that the zigzag table gives for j.
        for (int j = firstCoeff; j < 16; j++)
        {
            byte idx = Vp8Tables.Zigzag()[j];
            // The step is chosen by scan position, so with firstCoeff = 1 the DC step is never
            // used. A step of zero makes the integer division below throw DivideByZeroException.
            int dq = (j > 0) ? acDequant : dcDequant;
            int qCoeff = coeffs[coeffsOffset + idx];
            bool neg = qCoeff < 0;
            // Working on the magnitude makes the rounding symmetric around zero; the sign is
            // restored when storing.
            int r = neg ? -qCoeff : qCoeff;

            // Round to nearest: (r*2 + dq) / (2*dq)
            int q = (r * 2 + dq) / (2 * dq);

            // Dead zone: if r*4 < 3*dq, a level of 1 is dropped to zero.
            if (q == 1 && r * 4 < dq * 3) q = 0;

            // Cap the level magnitude at 2114.
            if (q > 2114) q = 2114;

            // With dq = 8, r = 10 gives q = 28 / 16 = 1, and since 40 is not below 24 the level
            // stays 1. r = 5 also gives q = 1, but 20 < 24 drops it to 0. Only non-zero levels
            // move the end marker.
            if (q != 0) lastNonZero = j;

            quantized[j] = (short)((neg ? -q : q));
            // The coefficient becomes its reconstructed value, level times step: level -3 with
            // step 8 stores -24, and a zero level stores 0.
            coeffs[coeffsOffset + idx] = (short)((neg ? -q : q) * dq);
        }

        // This counts scan positions through the last non-zero level; a single non-zero level at
        // position 5 returns 6.
        return lastNonZero + 1;
    }
}

/*
 * Turns a row-major block of transform coefficients back into spatial values using only 64-bit
 * integer arithmetic. InverseTransform2D is the entry point. It looks up the block's width and
 * height in the size tables, runs a 1-D transform over each row, then rounds and clamps the
 * intermediate block. It then runs a 1-D transform over each column and rounds again. The 1-D
 * paths are a butterfly-network DCT for 4 to 64 points, ADST networks for 4, 8 and 16 points, a
 * four-entry lossless step, and a plain scaling for any other type. All rotations use 12-bit
 * fixed-point factors taken from one quarter-wave table.
 */
using Resources;
using System;
using System.IO;

namespace Transforms;

/// <summary>
/// Inverse Transformationen (DCT, ADST, WHT und Identitaet) fuer Koeffizientenbloecke.
/// </summary>
internal static class InverseTransform
{
    /// <summary>
    /// Width and height come from the same size index; index 5, for example, gives 1 &lt;&lt; 2 = 4
    /// wide and, through HeightLog2, 1 &lt;&lt; 3 = 8 high.
    /// </summary>
    internal static int TxWidth(h size)
    {
        return 1 << WidthLog2[(int)size];
    }

    internal static int TxHeight(h size)
    {
        return 1 << HeightLog2[(int)size];
    }

    internal static int TxRectShift(h size)
    {
        return RowShift[(int)size];
    }

    /// <summary>
    /// Rounds to nearest, with halves going up, by adding half the divisor before the arithmetic
    /// shift: RoundShift(5, 1) is 3 and RoundShift(-5, 1) is -2. A shift of 0 returns the value
    /// unchanged, so 1L &lt;&lt; -1 is never formed.
    /// </summary>
    internal static long RoundShift(long value, int shift)
    {
        if (shift != 0)
        {
            return value + (1L << shift - 1) >> shift;
        }

        return value;
    }

    /// <summary>
    /// Reverses the lowest bits bits of value and ignores any higher bits; for bits 3, value 1
    /// (001) becomes 4 (100) and value 6 (110) becomes 3 (011).
    /// </summary>
    private static int BitReverse(int bits, int value)
    {
        int result = 0;
        for (int i = 0; i < bits; i++)
        {
            result += (value >> i & 1) << bits - 1 - i;
        }

        return result;
    }

    /// <summary>
    /// Angles use 256 steps per full turn, and only the low eight bits count, so negative angles
    /// wrap. The table covers the first quarter turn, and the other three quarters are mirrored
    /// with sign changes: angle 96 gives -CosineTable[32] = -2896, and angle 192 gives
    /// -CosineTable[64] = 0.
    /// </summary>
    private static long Cos128(int angle)
    {
        int index = angle & 0xFF;
        if (index <= 64)
        {
            return CosineTable[index];
        }
        if (index <= 128)
        {
            return -CosineTable[128 - index];
        }
        if (index <= 192)
        {
            return -CosineTable[index - 128];
        }

        return CosineTable[256 - index];
    }

    /// <summary>
    /// This is Cos128 shifted by a quarter turn: Sin128(64) is Cos128(0) = 4096, and Sin128(0)
    /// wraps to index 192, which gives 0.
    /// </summary>
    private static long Sin128(int angle)
    {
        return Cos128(angle - 64);
    }

    /// <summary>
    /// Rotates the pair at first and second by angle and scales the products back down by 12 bits.
    /// Both products are formed from the old values before either slot is written.
    /// </summary>
    private static void ButterflyRotation(long[] data, int first, int second, int angle, bool flip)
    {
        long x = data[first] * Cos128(angle) - data[second] * Sin128(angle);
        long y = data[first] * Sin128(angle) + data[second] * Cos128(angle);
        data[first] = RoundShift(x, 12);
        data[second] = RoundShift(y, 12);
        // With flip the two rotated results trade places; both are read into locals before either
        // slot is overwritten, so neither value is lost.
        if (flip)
        {
            ref long firstSlot = ref data[first];
            ref long secondSlot = ref data[second];
            long secondValue = data[second];
            long firstValue = data[first];
            firstSlot = secondValue;
            secondSlot = firstValue;
        }
    }

    /// <summary>
    /// Replaces the pair with its sum and difference, each clamped to a signed interval of range
    /// bits. With flip the indices are exchanged first, so the sum lands in second, and first
    /// receives data[second] minus data[first].
    /// </summary>
    private static void HadamardRotation(long[] data, int first, int second, bool flip, int range)
    {
        if (flip)
        {
            int temp = second;
            second = first;
            first = temp;
        }

        long x = data[first];
        long y = data[second];
        long min = -(1L << range - 1);
        long max = (1L << range - 1) - 1;
        data[first] = Math.Clamp(x + y, min, max);
        data[second] = Math.Clamp(x - y, min, max);
    }

    /// <summary>
    /// Entry i takes the old value at the bit-reversed index; for log2Size 3, data[1] becomes the
    /// old data[4]. The copy is needed because permuting in place would read entries that have
    /// already been overwritten.
    /// </summary>
    private static void BitReversePermute(long[] data, int log2Size)
    {
        int count = 1 << log2Size;
        long[] copy = new long[count];
        Array.Copy(data, copy, count);
        for (int i = 0; i < count; i++)
        {
            data[i] = copy[BitReverse(log2Size, i)];
        }
    }

    /// <summary>
    /// Runs the DCT butterfly network in place on 4 to 64 entries (log2Size 2 to 6). After the
    /// bit-reversed input order, the stages for all sizes are interleaved. Each block guarded by
    /// log2Size handles only the upper half that its size adds, and the unguarded stages work on
    /// entries 0 to 3. The block order is the network's data flow, so moving a block changes the
    /// result. range bounds every HadamardRotation sum and difference.
    /// </summary>
    internal static void InverseDct(long[] data, int log2Size, int range)
    {
        BitReversePermute(data, log2Size);
        // Only the 64-point transform uses entries 32 to 63; this first layer pairs entry 32 + i
        // with entry 63 - i.
        if (log2Size == 6)
        {
            for (int i = 0; i < 16; i++)
            {
                ButterflyRotation(data, 32 + i, 63 - i, 63 - 4 * BitReverse(4, i), false);
            }
        }

        if (log2Size >= 5)
        {
            for (int i = 0; i < 8; i++)
            {
                ButterflyRotation(data, 16 + i, 31 - i, 6 + (BitReverse(3, 7 - i) << 3), false);
            }
        }

        if (log2Size == 6)
        {
            for (int i = 0; i < 16; i++)
            {
                HadamardRotation(data, 32 + 2 * i, 33 + 2 * i, (i & 1) != 0, range);
            }
        }

        if (log2Size >= 4)
        {
            for (int i = 0; i < 4; i++)
            {
                ButterflyRotation(data, 8 + i, 15 - i, 12 + (BitReverse(2, 3 - i) << 4), false);
            }
        }

        if (log2Size >= 5)
        {
            for (int i = 0; i < 8; i++)
            {
                HadamardRotation(data, 16 + 2 * i, 17 + 2 * i, (i & 1) != 0, range);
            }
        }

        if (log2Size == 6)
        {
            for (int i = 0; i < 4; i++)
            {
                for (int j = 0; j < 2; j++)
                {
                    ButterflyRotation(data, 62 - 4 * i - j, 33 + 4 * i + j, 60 - 16 * BitReverse(2, i) + 64 * j, flip: true);
                }
            }
        }

        if (log2Size >= 3)
        {
            for (int i = 0; i < 2; i++)
            {
                ButterflyRotation(data, 4 + i, 7 - i, 56 - 32 * i, false);
            }
        }

        if (log2Size >= 4)
        {
            for (int i = 0; i < 4; i++)
            {
                HadamardRotation(data, 8 + 2 * i, 9 + 2 * i, (i & 1) != 0, range);
            }
        }

        if (log2Size >= 5)
        {
            for (int i = 0; i < 2; i++)
            {
                for (int j = 0; j < 2; j++)
                {
                    ButterflyRotation(data, 30 - 4 * i - j, 17 + 4 * i + j, 24 + (j << 6) + (1 - i << 5), flip: true);
                }
            }
        }

        if (log2Size == 6)
        {
            for (int i = 0; i < 8; i++)
            {
                for (int j = 0; j < 2; j++)
                {
                    HadamardRotation(data, 32 + 4 * i + j, 35 + 4 * i - j, (i & 1) != 0, range);
                }
            }
        }

        // This stage runs at every size. For i = 0 it rotates the pair 0, 1 by angle 32 and swaps
        // them; for i = 1 it rotates the pair 2, 3 by angle 48 with no swap.
        for (int i = 0; i < 2; i++)
        {
            ButterflyRotation(data, 2 * i, 2 * i + 1, 32 + 16 * i, 1 - i != 0);
        }

        if (log2Size >= 3)
        {
            for (int i = 0; i < 2; i++)
            {
                HadamardRotation(data, 4 + 2 * i, 5 + 2 * i, i != 0, range);
            }
        }

        if (log2Size >= 4)
        {
            for (int i = 0; i < 2; i++)
            {
                ButterflyRotation(data, 14 - i, 9 + i, 48 + 64 * i, flip: true);
            }
        }

        if (log2Size >= 5)
        {
            for (int i = 0; i < 4; i++)
            {
                for (int j = 0; j < 2; j++)
                {
                    HadamardRotation(data, 16 + 4 * i + j, 19 + 4 * i - j, (i & 1) != 0, range);
                }
            }
        }

        if (log2Size == 6)
        {
            for (int i = 0; i < 2; i++)
            {
                for (int j = 0; j < 4; j++)
                {
                    ButterflyRotation(data, 61 - 8 * i - j, 34 + 8 * i + j, 56 - 32 * i + (j >> 1) * 64, flip: true);
                }
            }
        }

        // Combines entries 0 and 3, then 1 and 2, into sums and differences, which completes the
        // 4-point core.
        for (int i = 0; i < 2; i++)
        {
            HadamardRotation(data, i, 3 - i, flip: false, range);
        }

        if (log2Size >= 3)
        {
            ButterflyRotation(data, 6, 5, 32, flip: true);
        }

        if (log2Size >= 4)
        {
            for (int i = 0; i < 2; i++)
            {
                for (int j = 0; j < 2; j++)
                {
                    HadamardRotation(data, 8 + 4 * i + j, 11 + 4 * i - j, i != 0, range);
                }
            }
        }

        if (log2Size >= 5)
        {
            for (int i = 0; i < 4; i++)
            {
                ButterflyRotation(data, 29 - i, 18 + i, 48 + (i >> 1) * 64, flip: true);
            }
        }

        if (log2Size == 6)
        {
            for (int i = 0; i < 4; i++)
            {
                for (int j = 0; j < 4; j++)
                {
                    HadamardRotation(data, 32 + 8 * i + j, 39 + 8 * i - j, (i & 1) != 0, range);
                }
            }
        }

        // From here each guarded merge joins the lower half with its mirrored upper half, doubling
        // the finished size: 8 here, then 16, 32 and finally 64 at the end.
        if (log2Size >= 3)
        {
            for (int i = 0; i < 4; i++)
            {
                HadamardRotation(data, i, 7 - i, flip: false, range);
            }
        }

        if (log2Size >= 4)
        {
            for (int i = 0; i < 2; i++)
            {
                ButterflyRotation(data, 13 - i, 10 + i, 32, flip: true);
            }
        }

        if (log2Size >= 5)
        {
            for (int i = 0; i < 2; i++)
            {
                for (int j = 0; j < 4; j++)
                {
                    HadamardRotation(data, 16 + 8 * i + j, 23 + 8 * i - j, i != 0, range);
                }
            }
        }

        if (log2Size == 6)
        {
            for (int i = 0; i < 8; i++)
            {
                ButterflyRotation(data, 59 - i, 36 + i, (i < 4) ? 48 : 112, flip: true);
            }
        }

        if (log2Size >= 4)
        {
            for (int i = 0; i < 8; i++)
            {
                HadamardRotation(data, i, 15 - i, flip: false, range);
            }
        }

        if (log2Size >= 5)
        {
            for (int i = 0; i < 4; i++)
            {
                ButterflyRotation(data, 27 - i, 20 + i, 32, flip: true);
            }
        }

        if (log2Size == 6)
        {
            for (int i = 0; i < 8; i++)
            {
                HadamardRotation(data, 32 + i, 47 - i, flip: false, range);
                HadamardRotation(data, 48 + i, 63 - i, flip: true, range);
            }
        }

        if (log2Size >= 5)
        {
            for (int i = 0; i < 16; i++)
            {
                HadamardRotation(data, i, 31 - i, flip: false, range);
            }
        }

        if (log2Size == 6)
        {
            for (int i = 0; i < 8; i++)
            {
                ButterflyRotation(data, 55 - i, 40 + i, 32, flip: true);
            }
        }

        if (log2Size == 6)
        {
            for (int i = 0; i < 32; i++)
            {
                HadamardRotation(data, i, 63 - i, flip: false, range);
            }
        }
    }

    /// <summary>
    /// Odd positions take the entry just before them, and even positions take entries from the far
    /// end; for 8 entries the new order is old 7, 0, 5, 2, 3, 4, 1, 6.
    /// </summary>
    private static void AdstInputPermute(long[] data, int log2Size)
    {
        int count = 1 << log2Size;
        long[] copy = new long[count];
        Array.Copy(data, copy, count);
        for (int i = 0; i < count; i++)
        {
            int source = ((i & 1) != 0) ? (i - 1) : (count - i - 1);
            data[i] = copy[source];
        }
    }

    /// <summary>
    /// The source index is the Gray code of i with its four bits reversed, shifted right by 4 -
    /// log2Size, so it is laid out for 16 entries and halved for 8. Every odd position is negated.
    /// For log2Size 3, data[1] becomes -copy[4] and data[2] becomes copy[6].
    /// </summary>
    private static void AdstOutputPermute(long[] data, int log2Size)
    {
        int count = 1 << log2Size;
        long[] copy = new long[count];
        Array.Copy(data, copy, count);
        for (int i = 0; i < count; i++)
        {
            int bit0 = i >> 3 & 1;
            int bit1 = (i >> 2 & 1) ^ (i >> 3 & 1);
            int bit2 = (i >> 1 & 1) ^ (i >> 2 & 1);
            int source = (((i & 1) ^ (i >> 1 & 1)) << 3 | (bit2 << 2) | (bit1 << 1) | bit0) >> 4 - log2Size;
            data[i] = (((i & 1) != 0) ? (-copy[source]) : copy[source]);
        }
    }

    /// <summary>
    /// Computes the 4-point ADST directly with fixed multipliers rather than a butterfly network,
    /// keeping the products at 12-bit scale until the final RoundShift. Output 2 depends only on
    /// data[0] - data[2] + data[3], scaled by 3344.
    /// </summary>
    private static void InverseAdst4(long[] data)
    {
        long[] temp = new long[7];
        temp[0] = 1321 * data[0];
        temp[1] = 2482 * data[0];
        temp[2] = 3344 * data[1];
        temp[3] = 3803 * data[2];
        temp[4] = 1321 * data[2];
        temp[5] = 2482 * data[3];
        temp[6] = 3803 * data[3];
        long sum = data[0] - data[2] + data[3];
        temp[0] += temp[3];
        temp[1] -= temp[4];
        // temp[3] has already been added into temp[0], so it can now hold the scaled data[1] term
        // that out0, out1 and out3 share.
        temp[3] = temp[2];
        temp[2] = 3344 * sum;
        temp[0] += temp[5];
        temp[1] -= temp[6];
        long out0 = temp[0] + temp[3];
        long out1 = temp[1] + temp[3];
        long out2 = temp[2];
        long out3 = temp[0] + temp[1];
        out3 -= temp[3];
        data[0] = RoundShift(out0, 12);
        data[1] = RoundShift(out1, 12);
        data[2] = RoundShift(out2, 12);
        data[3] = RoundShift(out3, 12);
    }

    /// <summary>
    /// Eight-point ADST: input reordering, alternating rotation and sum-difference layers, then the
    /// output permutation with its sign changes; both permutations are given log2Size 3 to match.
    /// </summary>
    private static void InverseAdst8(long[] data, int range)
    {
        AdstInputPermute(data, 3);
        for (int i = 0; i < 4; i++)
        {
            ButterflyRotation(data, 2 * i, 2 * i + 1, 60 - 16 * i, flip: true);
        }

        for (int i = 0; i < 4; i++)
        {
            HadamardRotation(data, i, 4 + i, flip: false, range);
        }

        for (int i = 0; i < 2; i++)
        {
            ButterflyRotation(data, 4 + 3 * i, 5 + i, 48 - 32 * i, flip: true);
        }

        for (int i = 0; i < 2; i++)
        {
            for (int j = 0; j < 2; j++)
            {
                HadamardRotation(data, 4 * j + i, 2 + 4 * j + i, flip: false, range);
            }
        }

        for (int i = 0; i < 2; i++)
        {
            ButterflyRotation(data, 2 + 4 * i, 3 + 4 * i, 32, flip: true);
        }

        AdstOutputPermute(data, 3);
    }

    /// <summary>
    /// Has the same shape as the eight-point version with one more rotation layer and one more
    /// sum-difference layer, and works on exactly 16 entries.
    /// </summary>
    private static void InverseAdst16(long[] data, int range)
    {
        AdstInputPermute(data, 4);
        for (int i = 0; i < 8; i++)
        {
            ButterflyRotation(data, 2 * i, 2 * i + 1, 62 - 8 * i, flip: true);
        }

        for (int i = 0; i < 8; i++)
        {
            HadamardRotation(data, i, 8 + i, flip: false, range);
        }

        for (int i = 0; i < 2; i++)
        {
            ButterflyRotation(data, 8 + 2 * i, 9 + 2 * i, 56 - 32 * i, flip: true);
            ButterflyRotation(data, 13 + 2 * i, 12 + 2 * i, 8 + 32 * i, flip: true);
        }

        for (int i = 0; i < 4; i++)
        {
            for (int j = 0; j < 2; j++)
            {
                HadamardRotation(data, 8 * j + i, 4 + 8 * j + i, flip: false, range);
            }
        }

        for (int i = 0; i < 2; i++)
        {
            for (int j = 0; j < 2; j++)
            {
                ButterflyRotation(data, 4 + 8 * j + 3 * i, 5 + 8 * j + i, 48 - 32 * i, flip: true);
            }
        }

        for (int i = 0; i < 2; i++)
        {
            for (int j = 0; j < 4; j++)
            {
                HadamardRotation(data, 4 * j + i, 2 + 4 * j + i, flip: false, range);
            }
        }

        for (int i = 0; i < 4; i++)
        {
            ButterflyRotation(data, 2 + 4 * i, 3 + 4 * i, 32, flip: true);
        }

        AdstOutputPermute(data, 4);
    }

    /// <summary>
    /// log2Size 2 and 3 select the 4-point and 8-point versions; any other value takes the 16-point
    /// path.
    /// </summary>
    internal static void Transform1D(long[] data, int log2Size, int range)
    {
        switch (log2Size)
        {
            case 2:
                InverseAdst4(data);
                break;
            case 3:
                InverseAdst8(data, range);
                break;
            default:
                InverseAdst16(data, range);
                break;
        }
    }

    /// <summary>
    /// Lossless step on entries 0 to 3 using only adds, subtracts and one halving, so it needs no
    /// rounding. The inputs are first shifted right by shift, which is 2 in the row pass and 0 in
    /// the column pass. Input 4, 0, 0, 0 with shift 0 gives e = (4 - 0) &gt;&gt; 1 = 2 and output
    /// 2, 2, 2, 2.
    /// </summary>
    internal static void InverseWht(long[] data, int shift)
    {
        long a = data[0] >> shift;
        long b = data[1] >> shift;
        long c = data[2] >> shift;
        long d = data[3] >> shift;
        a += b;
        c -= d;
        long e = a - c >> 1;
        d = e - d;
        b = e - b;
        a -= d;
        c += b;
        data[0] = a;
        data[1] = d;
        data[2] = b;
        data[3] = c;
    }

    /// <summary>
    /// Used when a pass has neither a DCT nor an ADST. Multipliers 5793 and 11586 are 12-bit fixed
    /// point, so 4 entries grow by about 1.41 and 16 entries by about 2.83. Eight entries double,
    /// and any larger size quadruples. For example, 100 at log2Size 2 becomes (579300 + 2048)
    /// &gt;&gt; 12 = 141.
    /// </summary>
    internal static void ApplyRectScale(long[] data, int log2Size)
    {
        int count = 1 << log2Size;
        switch (log2Size)
        {
            case 2:
                {
                    for (int i = 0; i < count; i++)
                    {
                        data[i] = RoundShift(data[i] * 5793, 12);
                    }

                    break;
                }
            case 3:
                {
                    for (int i = 0; i < count; i++)
                    {
                        data[i] *= 2L;
                    }

                    break;
                }
            case 4:
                {
                    for (int i = 0; i < count; i++)
                    {
                        data[i] = RoundShift(data[i] * 11586, 12);
                    }

                    break;
                }
            default:
                {
                    for (int i = 0; i < count; i++)
                    {
                        data[i] *= 4L;
                    }

                    break;
                }
        }
    }

    /// <summary>
    /// InverseTransform2D tests the DCT set before the ADST set for each pass, and a type in
    /// neither set gets ApplyRectScale for that pass.
    /// </summary>
    private static bool UsesDctRow(I type)
    {
        if (type == I.A || type == I.a || type == I.C || type == I.f)
        {
            return true;
        }

        return false;
    }

    private static bool UsesAdstRow(I type)
    {
        return type switch
        {
            I.B or I.b or I.c or I.D or I.d or I.E or I.g or I.h => true,
            _ => false,
        };
    }

    private static bool UsesDctColumn(I type)
    {
        return type switch
        {
            I.A or I.B or I.c or I.F => true,
            _ => false,
        };
    }

    private static bool UsesAdstColumn(I type)
    {
        return type switch
        {
            I.a or I.b or I.C or I.D or I.d or I.E or I.G or I.H => true,
            _ => false,
        };
    }

    internal static bool UsesIdentityRow(I type)
    {
        if (type == I.C || type == I.D || type == I.E || type == I.H)
        {
            return true;
        }

        return false;
    }

    internal static bool UsesIdentityColumn(I type)
    {
        if (type == I.c || type == I.D || type == I.d || type == I.h)
        {
            return true;
        }

        return false;
    }

    /// <summary>
    /// Returns a new row-major array of width times height values and leaves coefficients
    /// untouched. It throws ArgumentNullException for null and InvalidDataException when fewer than
    /// width * height coefficients are given.
    /// </summary>
    internal static long[] InverseTransform2D(long[] coefficients, h size, I type, int bitDepth, bool lossless)
    {
        ArgumentNullException.ThrowIfNull(coefficients, Messages.BR());
        int log2Width = WidthLog2[(int)size];
        int log2Height = HeightLog2[(int)size];
        int width = 1 << log2Width;
        int height = 1 << log2Height;
        if (coefficients.Length < width * height)
        {
            throw new InvalidDataException(Messages.Br() + coefficients.Length + Messages.BS() + width + Messages.Bs() + height + Messages.V());
        }

        // Lossless blocks skip both rounding shifts, so the integer lossless output passes through
        // unscaled.
        int rowShift = lossless ? 0 : RowShift[(int)size];
        int columnShift = lossless ? 0 : 4;
        // Intermediate widths follow the sample depth: bitDepth 8 gives a row range of 16 and a
        // column range of 16, 10 gives 18 and 16, and 12 gives 20 and 18.
        int rowRange = bitDepth + 8;
        int columnRange = Math.Max(bitDepth + 6, 16);
        long[] result = new long[width * height];
        // One scratch buffer serves both passes, so it is sized for the longer side.
        long[] buffer = new long[Math.Max(width, height)];
        for (int i = 0; i < height; i++)
        {
            for (int j = 0; j < width; j++)
            {
                // Coefficients are read with stride width, and only the top-left 32 by 32 are
                // used; for sizes with a 64 side, everything outside that enters the transform as
                // zero.
                buffer[j] = ((i < 32 && j < 32) ? coefficients[i * width + j] : 0);
            }

            // When the sides differ by a factor of two, the rows are pre-scaled by 2896 / 4096,
            // about 0.707, which is CosineTable[32]. A 4 by 8 block qualifies; a 4 by 16 block
            // does not.
            if (Math.Abs(log2Width - log2Height) == 1)
            {
                for (int k = 0; k < width; k++)
                {
                    buffer[k] = RoundShift(buffer[k] * 2896, 12);
                }
            }

            // The first matching path wins: lossless overrides the type, and DCT is tested before
            // ADST.
            if (lossless)
            {
                InverseWht(buffer, 2);
            }
            else if (UsesDctRow(type))
            {
                InverseDct(buffer, log2Width, rowRange);
            }
            else if (UsesAdstRow(type))
            {
                Transform1D(buffer, log2Width, rowRange);
            }
            else
            {
                ApplyRectScale(buffer, log2Width);
            }

            // With rowShift 2, a row output of 10 becomes (10 + 2) >> 2 = 3.
            for (int l = 0; l < width; l++)
            {
                result[i * width + l] = RoundShift(buffer[l], rowShift);
            }
        }

        // The clamp is applied before the column pass; for bitDepth 12 the range is 18 bits, from
        // -131072 to 131071.
        long min = -(1L << columnRange - 1);
        long max = (1L << columnRange - 1) - 1;
        for (int m = 0; m < result.Length; m++)
        {
            result[m] = Math.Clamp(result[m], min, max);
        }

        // Each column is gathered from the row-major result with stride width, transformed, and
        // written back to the same positions, so it overwrites only its own entries.
        for (int column = 0; column < width; column++)
        {
            for (int row = 0; row < height; row++)
            {
                buffer[row] = result[row * width + column];
            }

            if (lossless)
            {
                InverseWht(buffer, 0);
            }
            else if (UsesDctColumn(type))
            {
                InverseDct(buffer, log2Height, columnRange);
            }
            else if (UsesAdstColumn(type))
            {
                Transform1D(buffer, log2Height, columnRange);
            }
            else
            {
                ApplyRectScale(buffer, log2Height);
            }

            for (int row = 0; row < height; row++)
            {
                // The column rounding is a fixed shift of 4, or none when lossless; 40 becomes (40
                // + 8) >> 4 = 3.
                result[row * width + column] = RoundShift(buffer[row], columnShift);
            }
        }

        return result;
    }

    /// <summary>
    /// Quarter-wave table in 12-bit fixed point, with 65 entries falling from 4096 (1.0) at index 0
    /// to 0 at index 64; Cos128 extends it to a full 256-step circle.
    /// </summary>
    private static readonly int[] CosineTable = new int[65]
    {
        4096, 4095, 4091, 4085, 4076, 4065, 4052, 4036, 4017, 3996,
        3973, 3948, 3920, 3889, 3857, 3822, 3784, 3745, 3703, 3659,
        3612, 3564, 3513, 3461, 3406, 3349, 3290, 3229, 3166, 3102,
        3035, 2967, 2896, 2824, 2751, 2675, 2598, 2520, 2440, 2359,
        2276, 2191, 2106, 2019, 1931, 1842, 1751, 1660, 1567, 1474,
        1380, 1285, 1189, 1092, 995, 897, 799, 700, 601, 501,
        401, 301, 201, 101, 0
    };

    /// <summary>
    /// Indexed by (int)size together with HeightLog2 and RowShift; all three have 19 entries and
    /// must stay aligned. Index 18, for instance, is 64 wide and 16 high with row shift 2.
    /// </summary>
    private static readonly int[] WidthLog2 = new int[19]
    {
        2, 3, 4, 5, 6, 2, 3, 3, 4, 4,
        5, 5, 6, 2, 4, 3, 5, 4, 6
    };

    private static readonly int[] HeightLog2 = new int[19]
    {
        2, 3, 4, 5, 6, 3, 2, 4, 3, 5,
        4, 6, 5, 4, 2, 5, 3, 6, 4
    };

    private static readonly int[] RowShift = new int[19]
    {
        0, 1, 2, 2, 2, 0, 0, 1, 1, 1,
        1, 1, 1, 1, 1, 2, 2, 2, 2
    };

    private const long SinPi1 = 1321L;

    private const long SinPi2 = 2482L;

    private const long SinPi3 = 3344L;

    private const long SinPi4 = 3803L;
}

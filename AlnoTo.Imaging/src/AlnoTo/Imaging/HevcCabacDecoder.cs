using System.Runtime.CompilerServices;

namespace AlnoTo.Imaging;

/// <summary>
///     Represents a CABAC context variable.
/// </summary>
public struct HevcCabacContext
{
    /// <summary>
    ///     Gets or sets the probability state index (0-62).
    /// </summary>
    public int StateIndex;

    /// <summary>
    ///     Gets or sets the most probable bit value.
    /// </summary>
    public int ValMps;

    /// <summary>
    ///     Initializes a context variable from an init value and the slice QP.
    /// </summary>
    /// <param name="initValue">The 8-bit init value (HEVC table 9-5).</param>
    /// <param name="sliceQpY">The slice luma QP.</param>
    /// <returns>The initialized context.</returns>
    public static HevcCabacContext Initialize(int initValue, int sliceQpY)
    {
        // QP is clamped so out-of-range slice QPs still give a valid state.
        int qp = Math.Clamp(sliceQpY, 0, 51);

        // Example: init value 154 gives slope 9 and offset 10, so m = 0 and n = 64; the state is
        // 64 at any QP, which maps to StateIndex 0 with MPS 1.
        int slopeIdx = initValue >> 4;
        int offsetIdx = initValue & 15;
        int m = (slopeIdx * 5) - 45;
        int n = (offsetIdx << 3) - 16;

        // Clamping to 1..126 keeps StateIndex within 0..62 on both sides; 1 maps to 62 with MPS 0
        // and 126 to 62 with MPS 1.
        int preCtxState = Math.Clamp(((m * qp) >> 4) + n, 1, 126);
        return preCtxState <= 63
            ? new HevcCabacContext
            {
                StateIndex = 63 - preCtxState,
                ValMps = 0,
            }
            : new HevcCabacContext
            {
                StateIndex = preCtxState - 64,
                ValMps = 1,
            };
    }
}

/// <summary>
///     Decodes an HEVC CABAC arithmetic coded bit stream (ITU-T H.265 clause 9.3.4.3).
/// </summary>
public sealed class HevcCabacDecoder
{
    /// <summary>HEVC rangeTabLPS (state, qRangeIdx).</summary>
    private static readonly int[,] RangeTabLps = BuildRangeTabLps();

    /// <summary>HEVC transIdxLPS (state).</summary>
    private static readonly int[] TransIdxLps = BuildTransIdxLps();

    private readonly byte[] data;
    private int bitPosition;
    private int codIRange;
    private int codIOffset;

    /// <summary>Initializes a new instance of the <see cref="HevcCabacDecoder" /> class positioned at the CABAC data offset.</summary>
    /// <param name="sliceData">The byte-aligned slice data starting at the CABAC data offset.</param>
    /// <exception cref="ArgumentNullException"><paramref name="sliceData" /> is null.</exception>
    public HevcCabacDecoder(byte[] sliceData)
    {
        ArgumentNullException.ThrowIfNull(sliceData);
        data = sliceData;
        // The range starts at 510 and stays within 256..510 after every renormalisation; the
        // offset is primed with the first 9 bits.
        codIRange = 0x1FE;
        codIOffset = (int)ReadBitsRaw(9);
    }

    /// <summary>
    ///     Gets the current arithmetic decoding range.
    /// </summary>
    public int CurrentRange => codIRange;

    /// <summary>
    ///     Gets the shared rangeTabLPS table.
    /// </summary>
    /// <returns>The table indexed by state and qRangeIdx.</returns>
    internal static int[,] GetRangeLpsTable() => RangeTabLps;

    /// <summary>
    ///     Gets the shared transIdxLPS table.
    /// </summary>
    /// <returns>The table indexed by state.</returns>
    internal static int[] GetTransIdxLps() => TransIdxLps;

    /// <summary>
    ///     Decodes a context-coded binary decision (DecodeDecision in the spec).
    /// </summary>
    /// <param name="context">The context to use and update.</param>
    /// <returns>The decoded bit.</returns>
    public int DecodeDecision(ref HevcCabacContext context)
    {
        // Bits 6 and 7 of the range pick the table column; 510 gives 3 and 256 gives 0.
        int qRangeIdx = (codIRange >> 6) & 3;
        int codIRangeLps = RangeTabLps[context.StateIndex, qRangeIdx];
        codIRange -= codIRangeLps;

        int binVal;
        // An offset at or above the MPS subrange selects the LPS, which lies in the upper
        // subrange.
        if (codIOffset >= codIRange)
        {
            binVal = 1 - context.ValMps;
            codIOffset -= codIRange;
            codIRange = codIRangeLps;
            // Only an LPS at state 0, where both symbols are equally likely, swaps which value is
            // most probable.
            if (context.StateIndex == 0)
            {
                context.ValMps = 1 - context.ValMps;
            }

            context.StateIndex = TransIdxLps[context.StateIndex];
        }
        else
        {
            binVal = context.ValMps;
            // Adaptation stops at 62, so contexts stay within 0..62 and state 63 is never reached
            // this way.
            if (context.StateIndex < 62)
            {
                context.StateIndex++;
            }
        }

        Renormalize();
        return binVal;
    }

    /// <summary>
    ///     Decodes a bypass-coded binary decision (DecodeBypass in the spec).
    /// </summary>
    /// <returns>The decoded bit.</returns>
    public int DecodeBypass()
    {
        // Bypass doubles the offset instead of halving the range, so the range is unchanged and no
        // renormalisation follows.
        codIOffset = (codIOffset << 1) | (int)ReadBit();
        if (codIOffset >= codIRange)
        {
            codIOffset -= codIRange;
            return 1;
        }

        return 0;
    }

    /// <summary>
    ///     Decodes the end-of-slice (or I-PCM) terminate decision (DecodeTerminate in the spec).
    /// </summary>
    /// <returns>One when the slice segment ends; otherwise zero.</returns>
    public int DecodeTerminate()
    {
        // The terminate bin uses a fixed LPS range of 2; a result of one returns without
        // renormalising.
        codIRange -= 2;
        if (codIOffset >= codIRange)
        {
            return 1;
        }

        Renormalize();
        return 0;
    }

    /// <summary>
    ///     Renormalises the arithmetic decoding engine.
    /// </summary>
    private void Renormalize()
    {
        // Each doubling pulls in one new bit and restores a range of at least 256, keeping the
        // column index meaningful.
        while (codIRange < 256)
        {
            codIRange <<= 1;
            codIOffset = (codIOffset << 1) | (int)ReadBit();
        }
    }

    /// <summary>
    ///     Reads <c>numBits</c> raw bits (used only for the initial 9 bits).
    /// </summary>
    /// <param name="numBits">The number of raw bits to read.</param>
    /// <returns>The raw value.</returns>
    private uint ReadBitsRaw(int numBits)
    {
        uint value = 0;
        for (int i = 0; i < numBits; i++)
        {
            value = (value << 1) | ReadBit();
        }

        return value;
    }

    /// <summary>
    ///     Reads a single bit from the CABAC data, returning zero past the end.
    /// </summary>
    /// <returns>The next bit.</returns>
    private uint ReadBit()
    {
        // Past the end, zeros are returned and the position still advances, so reading ahead near
        // the end of the data does not throw.
        int byteIdx = bitPosition >> 3;
        if (byteIdx >= data.Length)
        {
            bitPosition++;
            return 0;
        }

        int bit = (data[byteIdx] >> (7 - (bitPosition & 7))) & 1;
        bitPosition++;
        return (uint)bit;
    }

    /// <summary>Builds HEVC table 9-48 (rangeTabLPS).</summary>
    private static int[,] BuildRangeTabLps()
    {
        // One row per state 0..63 and one column per range index; every entry is below 256, so the
        // MPS subrange always stays positive.
        int[][] rows =
        [
            [128, 176, 208, 240],
            [128, 167, 197, 227],
            [128, 158, 187, 216],
            [123, 150, 178, 205],
            [116, 142, 169, 195],
            [111, 135, 160, 185],
            [105, 128, 152, 175],
            [100, 122, 144, 166],
            [95, 116, 137, 158],
            [90, 110, 130, 150],
            [85, 104, 123, 142],
            [81, 99, 117, 135],
            [77, 94, 111, 128],
            [73, 89, 105, 122],
            [69, 85, 100, 116],
            [66, 80, 95, 110],
            [62, 76, 90, 104],
            [59, 72, 86, 99],
            [56, 69, 81, 94],
            [53, 65, 77, 89],
            [51, 62, 73, 85],
            [48, 59, 69, 80],
            [46, 56, 66, 76],
            [43, 53, 63, 72],
            [41, 50, 59, 69],
            [39, 48, 56, 65],
            [37, 45, 54, 62],
            [35, 43, 51, 59],
            [33, 41, 48, 56],
            [32, 39, 46, 53],
            [30, 37, 43, 50],
            [29, 35, 41, 48],
            [27, 33, 39, 45],
            [26, 31, 37, 43],
            [24, 30, 35, 41],
            [23, 28, 33, 39],
            [22, 27, 32, 37],
            [21, 26, 30, 35],
            [20, 24, 29, 33],
            [19, 23, 27, 31],
            [18, 22, 26, 30],
            [17, 21, 25, 28],
            [16, 20, 23, 27],
            [15, 19, 22, 25],
            [14, 18, 21, 24],
            [14, 17, 20, 23],
            [13, 16, 19, 22],
            [12, 15, 18, 21],
            [12, 14, 17, 20],
            [11, 14, 16, 19],
            [11, 13, 15, 18],
            [10, 12, 15, 17],
            [10, 12, 14, 16],
            [9, 11, 13, 15],
            [9, 11, 12, 14],
            [8, 10, 12, 14],
            [8, 9, 11, 13],
            [7, 9, 11, 12],
            [7, 9, 10, 12],
            [7, 8, 10, 11],
            [6, 8, 9, 11],
            [6, 7, 9, 10],
            [6, 7, 8, 9],
            [2, 2, 2, 2],
        ];

        int[,] result = new int[64, 4];
        for (int state = 0; state < 64; state++)
        {
            for (int q = 0; q < 4; q++)
            {
                result[state, q] = rows[state][q];
            }
        }

        return result;
    }

    /// <summary>Builds HEVC table 9-48 (transIdxLPS).</summary>
    private static int[] BuildTransIdxLps()
    {
        // Gives the next state after an LPS; state 63 maps to itself.
        int[] result =
        [
            0, 0, 1, 2, 2, 4, 4, 5, 6, 7, 8, 9, 9, 11, 11, 12,
            13, 13, 15, 15, 16, 16, 18, 18, 19, 19, 21, 21, 22, 22, 23, 24,
            24, 25, 26, 26, 27, 27, 28, 29, 29, 30, 30, 30, 31, 32, 32, 33,
            33, 33, 34, 34, 35, 35, 35, 36, 36, 36, 37, 37, 37, 38, 38, 63,
        ];
        return result;
    }
}

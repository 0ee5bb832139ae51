using System.Runtime.CompilerServices;

namespace AlnoTo.Imaging;

/// <summary>
///     Encodes an HEVC CABAC arithmetic coded bit stream (ITU-T H.265 clause 9.3.4.3), the dual of
///     <see cref="HevcCabacDecoder" />.
///     In estimation mode it only accumulates the fractional bit cost; otherwise it
///     produces the byte-aligned CABAC data via <see cref="Finish" />.
/// </summary>
public sealed partial class HevcCabacEncoder
{
    /// <summary>Renormalisation shift indexed by rangeLPS &gt;&gt; 3.</summary>
    private static readonly int[] RenormTable =
    [
        6, 5, 4, 4, 3, 3, 3, 3, 2, 2, 2, 2, 2, 2, 2, 2,
        1, 1, 1, 1, 1, 1, 1, 1, 1, 1, 1, 1, 1, 1, 1, 1,
    ];

    /// <summary>Ideal arithmetic-coder probability model (bit cost per state).</summary>
    private static readonly double[,] ArithmeticQeTable = BuildArithmeticProbTable();

    /// <summary>Output bytes of the arithmetic engine.</summary>
    private readonly List<byte> output = [];
    private uint codILow;
    private int codIRange;
    private int outstandingBits;
    private int firstByteEmitted;
    private int firstByteValue;
    private int bitBuffer;
    private int bitsInBuffer;

    /// <summary>When true this instance is a pure rate estimator: no bytes are produced.</summary>
    private readonly bool idealEstimation;

    /// <summary>Fractional bit cost of the ideal arithmetic coder accumulated in ideal-estimation mode.</summary>
    private double idealBits;

    /// <summary>Initializes a new arithmetic encoder for real output generation.</summary>
    public HevcCabacEncoder()
    {
        // A range of 510 matches the decoder; 23 is the count of free bit positions in low before
        // a byte must leave, and a zero count means no byte is buffered yet.
        codILow = 0;
        codIRange = 510;
        outstandingBits = 23;
        firstByteEmitted = 0;
        firstByteValue = 0xFF;
    }

    /// <summary>
    ///     Gets the current arithmetic coding range (used by the ideal-rate estimator).
    /// </summary>
    public int CurrentRange => codIRange;

    /// <summary>
    ///     Encodes a context-coded binary decision.
    /// </summary>
    /// <param name="context">The context model to use and update.</param>
    /// <param name="bin">The bin value to encode (0 or 1).</param>
    public void EncodeDecision(ref HevcCabacContext context, int bin)
    {
        if (idealEstimation)
        {
            // Estimation only adds the cost and adapts the context; the engine registers are
            // untouched, so CurrentRange stays 510.
            idealBits += IdealDecisionBits(in context, bin);
            UpdateContext(ref context, bin);
            return;
        }

        int qRangeIdx = (codIRange >> 6) & 3;
        int codIRangeLps = HevcCabacDecoder.GetRangeLpsTable()[context.StateIndex, qRangeIdx];
        codIRange -= codIRangeLps;

        if (bin != context.ValMps)
        {
            // The shift brings the LPS range to at least 256; 6 gives index 0 and 6 shifts, making
            // 384, and 128 gives index 16 and 1 shift, making 256.
            int numBits = RenormTable[codIRangeLps >> 3];
            // The LPS is the upper subrange, so low moves past the MPS part before shifting.
            codILow = (codILow + (uint)codIRange) << numBits;
            codIRange = codIRangeLps << numBits;
            if (context.StateIndex == 0)
            {
                context.ValMps = 1 - context.ValMps;
            }

            context.StateIndex = HevcCabacDecoder.GetTransIdxLps()[context.StateIndex];
            outstandingBits -= numBits;
        }
        else
        {
            if (context.StateIndex < 62)
            {
                context.StateIndex++;
            }

            // The MPS subrange is at least 128, since range 256 minus at most 128 is 128, so one
            // doubling always suffices.
            if (codIRange >= 256)
            {
                return; // No renormalisation required.
            }

            codILow <<= 1;
            codIRange <<= 1;
            outstandingBits--;
        }

        Renormalize();
    }

    /// <summary>
    ///     Encodes a bypass-coded binary decision.
    /// </summary>
    /// <param name="bin">The bin value to encode (0 or 1).</param>
    public void EncodeBypass(int bin)
    {
        if (idealEstimation)
        {
            // A bypass bin costs exactly one bit.
            idealBits += 1.0;
            return;
        }

        // The range is unchanged; a one adds the range above the doubled low.
        codILow <<= 1;
        if (bin != 0)
        {
            codILow += (uint)codIRange;
        }

        outstandingBits--;
        Renormalize();
    }

    /// <summary>
    ///     Encodes <c>count</c> bypass bits of <c>value</c>, most significant bit first.
    /// </summary>
    /// <param name="value">The value whose bits are encoded.</param>
    /// <param name="count">The number of bits to encode.</param>
    public void EncodeBypassBits(int value, int count)
    {
        // Most significant bit first: 5 with count 3 sends 1, 0, 1; a count of zero sends nothing.
        for (int i = count - 1; i >= 0; i--)
        {
            EncodeBypass((value >> i) & 1);
        }
    }

    /// <summary>
    ///     Encodes the end-of-slice terminate decision.
    /// </summary>
    /// <param name="bin">Zero (continue) or one (slice segment terminated).</param>
    public void EncodeTerminate(int bin)
    {
        if (idealEstimation)
        {
            // Terminate bins add no cost to the estimate.
            return;
        }

        codIRange -= 2;
        if (bin != 0)
        {
            // The terminating bin takes the upper subrange of 2, and 2 shifted 7 places is 256.
            codILow += (uint)codIRange;
            codILow <<= 7;
            codIRange = 256;
            outstandingBits -= 7;
        }
        else
        {
            // A continuing bin behaves like an MPS: at most one doubling.
            if (codIRange >= 256)
            {
                return;
            }

            codILow <<= 1;
            codIRange <<= 1;
            outstandingBits--;
        }

        Renormalize();
    }

    /// <summary>
    ///     Flushes the arithmetic encoder, returning the byte-aligned CABAC data.
    ///     The returned bytes are decoded by <see cref="HevcCabacDecoder" />.
    /// </summary>
    /// <returns>The finalised CABAC byte stream.</returns>
    public byte[] Finish()
    {
        // A bit above the retained width is a carry into the buffered byte, which also turns every
        // pending 0xFF into 0x00.
        if ((codILow >> (32 - outstandingBits)) != 0)
        {
            EmitByte(firstByteValue + 1);
            while (firstByteEmitted > 1)
            {
                EmitByte(0);
                firstByteEmitted--;
            }

            codILow -= 1u << (32 - outstandingBits);
        }
        else
        {
            // Without a carry, the buffered byte and the pending 0xFF bytes go out unchanged.
            if (firstByteEmitted > 0)
            {
                EmitByte(firstByteValue);
            }

            while (firstByteEmitted > 1)
            {
                EmitByte(0xFF);
                firstByteEmitted--;
            }
        }

        // The remaining significant bits of low, then a one stop bit and zero padding to a byte
        // boundary.
        WriteBits((int)(codILow >> 8), 24 - outstandingBits);
        WriteBits(1, 1); // Stop bit.
        if (bitsInBuffer > 0)
        {
            WriteBits(0, 8 - bitsInBuffer);
        }

        return output.ToArray();
    }

    /// <summary>
    ///     Idealised estimator mode: no output bytes are produced, the fractional bit cost is
    ///     accumulated by the operations above using the corresponding arithmetic-coder probability model.
    /// </summary>
    private HevcCabacEncoder(bool idealEstimationMode) : this() => idealEstimation = idealEstimationMode;

    /// <summary>
    ///     Creates an encoder that only estimates fractional coded bits via the ideal probability model.
    /// </summary>
    /// <returns>The estimator instance.</returns>
    internal static HevcCabacEncoder CreateCounter() => new(idealEstimationMode: true);

    /// <summary>
    ///     Gets the fractional bit cost accumulated in ideal estimation mode.
    /// </summary>
    /// <returns>The accumulated cost in bits.</returns>
    internal double GetCost() => idealBits;

    /// <summary>
    ///     Context adaptation, identical to the decoder (used by the ideal estimator).
    /// </summary>
    /// <param name="context">The context model.</param>
    /// <param name="bin">The coded bin value.</param>
    private static void UpdateContext(ref HevcCabacContext context, int bin)
    {
        if (bin == context.ValMps)
        {
            if (context.StateIndex < 62)
            {
                context.StateIndex++;
            }

            return;
        }

        if (context.StateIndex == 0)
        {
            context.ValMps = 1 - context.ValMps;
        }

        context.StateIndex = HevcCabacDecoder.GetTransIdxLps()[context.StateIndex];
    }

    /// <summary>Builds the ideal arithmetic-coder probability table: index 0 = MPS cost, index 1 = LPS cost, in bits.</summary>
    private static double[,] BuildArithmeticProbTable()
    {
        double[,] table = new double[64, 2];
        // alpha^63 equals 0.0375, so the LPS probability falls from 0.5 at state 0 to 0.01875 at
        // state 63.
        double alpha = Math.Pow(0.0375, 1.0 / 63.0);
        for (int pState = 0; pState < 64; pState++)
        {
            // Despite its name this holds the LPS probability; at state 0 both costs are 1 bit,
            // and at state 63 the LPS costs about 5.74 bits and the MPS about 0.027.
            double probTimes2 = 0.5 * Math.Pow(alpha, pState);
            table[pState, 0] = -Math.Log2(1.0 - probTimes2);
            table[pState, 1] = -Math.Log2(probTimes2);
        }

        return table;
    }

    /// <summary>
    ///     Emits one byte of arithmetic-coder output (PutByte).
    /// </summary>
    private void EmitByte(int value)
    {
        WriteBits(value & 0xFF, 8);
    }

    /// <summary>
    ///     Outputs bits to the arithmetic-coder write stage (Write_BIT/WriteBits of the spec).
    /// </summary>
    private void WriteBits(int value, int count)
    {
        for (int i = count - 1; i >= 0; i--)
        {
            // Bits are packed most significant first; a partial byte stays buffered until Finish
            // pads it.
            bitBuffer = (bitBuffer << 1) | ((value >> i) & 1);
            bitsInBuffer++;
            if (bitsInBuffer == 8)
            {
                output.Add((byte)bitBuffer);
                bitsInBuffer = 0;
                bitBuffer = 0;
            }
        }
    }

    /// <summary>
    ///     Writes out a byte once fewer than 12 bits are left in the low register.
    /// </summary>
    private void Renormalize()
    {
        // Below 12 free positions a byte is moved out so later shifts of low cannot overflow.
        if (outstandingBits < 12)
        {
            WriteOut();
        }
    }

    private void WriteOut()
    {
        // The lead can be 9 bits wide, with bit 8 being a carry into earlier output.
        int lead = (int)codILow >>> (24 - outstandingBits);
        outstandingBits += 8;
        codILow &= uint.MaxValue >> outstandingBits;

        // A 0xFF is held back, because a later carry would turn it into 0x00 and change the byte
        // before it.
        if (lead == 0xFF)
        {
            firstByteEmitted++;
            return;
        }

        if (firstByteEmitted > 0)
        {
            // The count covers the buffered byte plus the pending 0xFF bytes; buffered 0x3A with
            // count 3 and lead 0x105 emits 0x3B, 0x00, 0x00 and then buffers 0x05.
            int carry = lead >> 8;
            int byteVal = firstByteValue + carry;
            firstByteValue = lead & 0xFF;
            EmitByte(byteVal);
            int complement = (0xFF + carry) & 0xFF;
            while (firstByteEmitted > 1)
            {
                EmitByte(complement);
                firstByteEmitted--;
            }
        }
        else
        {
            // The first byte is buffered, not emitted, so a later carry can still change it.
            firstByteEmitted = 1;
            firstByteValue = lead;
        }
    }
}

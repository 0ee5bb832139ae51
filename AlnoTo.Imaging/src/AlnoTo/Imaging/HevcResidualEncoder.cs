namespace AlnoTo.Imaging;

/// <summary>
/// HEVC transform-coefficient encoding: writes the bins that
/// <see cref="HevcResidualCoding"/> reads.
/// </summary>
public static partial class HevcResidualEncoder
{
    /// <summary>
    /// Emit one transform unit's coefficients into <paramref name="cabac"/>
    /// with the further options of the full overload switched off.
    /// </summary>
    public static void EncodeResidual(
        HevcCabacEncoder cabac,
        HevcContextModels ctx,
        int[] coeffs,
        int log2TrafoSize,
        int cIdx,
        int scanIdx)
    {
        EncodeResidual(cabac, ctx, coeffs, log2TrafoSize, cIdx, scanIdx, false, false);
    }

    /// <summary>
    /// Last significant coefficient position: both context-coded prefixes,
    /// then both bypass suffixes. A vertical scan (2) swaps x and y.
    /// </summary>
    private static void EncodeLastSignificantCoeff(
        HevcCabacEncoder cabac,
        HevcContextModels ctx,
        int log2TrafoSize,
        int cIdx,
        int scanIdx,
        int lastX,
        int lastY)
    {
        // The swap puts lastY in the x slot and lastX in the y slot for the vertical scan.
        if (scanIdx == 2)
        {
            int swap = lastY;
            lastY = lastX;
            lastX = swap;
        }

        int ctxOffset;
        int ctxShift;
        if (cIdx == 0)
        {
            ctxOffset = 3 * (log2TrafoSize - 2) + ((log2TrafoSize - 1) >> 2);
            ctxShift = (log2TrafoSize + 1) >> 2;
        }
        else
        {
            ctxOffset = 15;
            ctxShift = log2TrafoSize - 2;
        }

        int cMax = (log2TrafoSize << 1) - 1;
        (int prefixX, int bitsX, int suffixX) = SuffixParts(lastX);
        (int prefixY, int bitsY, int suffixY) = SuffixParts(lastY);
        // Both prefixes go out before either suffix, which is the order DecodeLastSignificantCoeff
        // reads them in.
        EncodePrefix(cabac, ctx.LastSignificantX, cMax, ctxOffset, ctxShift, prefixX);
        EncodePrefix(cabac, ctx.LastSignificantY, cMax, ctxOffset, ctxShift, prefixY);
        if (bitsX > 0)
        {
            cabac.EncodeBypassBits(suffixX, bitsX);
        }

        if (bitsY > 0)
        {
            cabac.EncodeBypassBits(suffixY, bitsY);
        }
    }

    /// <summary>Splits a last-position coordinate into prefix, suffix length and suffix value.</summary>
    private static (int Prefix, int Bits, int Suffix) SuffixParts(int symbol)
    {
        if (symbol <= 3)
        {
            return (symbol, 0, 0);
        }

        int prefix = 4;
        while (true)
        {
            int bits = (prefix >> 1) - 1;
            int intercept = (1 << bits) * (2 + (prefix & 1));
            // This inverts DecodeLastSuffix: 6 gives prefix 5, 1 bit, suffix 0, and 8 gives prefix
            // 6, 2 bits, suffix 0.
            if (symbol < intercept + (1 << bits))
            {
                return (prefix, bits, symbol - intercept);
            }

            prefix++;
        }
    }

    /// <summary>
    /// Truncated unary prefix with per-bin contexts: <paramref name="value"/>
    /// set bins, then a clear one unless <paramref name="cMax"/> is reached.
    /// </summary>
    private static void EncodePrefix(
        HevcCabacEncoder cabac,
        HevcCabacContext[] contexts,
        int cMax,
        int ctxOffset,
        int ctxShift,
        int value)
    {
        int h;
        for (h = 0; h < value; h++)
        {
            cabac.EncodeDecision(ref contexts[ctxOffset + (h >> ctxShift)], 1);
        }

        if (value < cMax)
        {
            // The closing 0 uses the context for bin index value, which is the bin the decoder
            // reads when it stops.
            cabac.EncodeDecision(ref contexts[ctxOffset + (value >> ctxShift)], 0);
        }
    }

    /// <summary>
    /// Remaining absolute level: a bypass unary prefix, then a Rice suffix
    /// below prefix 4 or an escape suffix above.
    /// </summary>
    private static void EncodeCoeffAbsLevelRemaining(HevcCabacEncoder cabac, int value, int riceParam)
    {
        // Values below 4 << riceParam use the Rice form; with riceParam 1 that covers 0..7.
        int prefix = value >> riceParam;
        if (prefix < 4)
        {
            for (int i = 0; i < prefix; i++)
            {
                cabac.EncodeBypass(1);
            }

            cabac.EncodeBypass(0);
            if (riceParam > 0)
            {
                cabac.EncodeBypassBits(value & ((1 << riceParam) - 1), riceParam);
            }

            return;
        }

        int pr = 4;
        // The prefix is capped at 18 ones, and the decoder returns 0 only after more than 18.
        while (pr < 18 && value >= EscapeBase(pr + 1, riceParam))
        {
            pr++;
        }

        for (int i = 0; i < pr; i++)
        {
            cabac.EncodeBypass(1);
        }

        cabac.EncodeBypass(0);
        // Example with value 12 and riceParam 1: EscapeBase(5, 1) is 12 and EscapeBase(6, 1) is
        // 20, so the output is five ones, a 0, and suffix 0 in 3 bits.
        cabac.EncodeBypassBits(value - EscapeBase(pr, riceParam), pr - 3 + riceParam);
    }

    /// <summary>Smallest value coded with an escape prefix of <paramref name="prefix"/> ones.</summary>
    private static int EscapeBase(int prefix, int riceParam)
    {
        return ((1 << (prefix - 3)) + 2) << riceParam;
    }
}

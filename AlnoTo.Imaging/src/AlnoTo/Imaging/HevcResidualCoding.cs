namespace AlnoTo.Imaging;

/// <summary>
/// HEVC transform-coefficient decoding (spec sec. 7.3.8.11, 9.3.4.2): the
/// last significant position, the significance-flag contexts, the level
/// remainders and the scan index choice.
/// </summary>
public static partial class HevcResidualCoding
{
    /// <summary>Last significant coefficient position (x, y): context-coded prefixes, then bypass suffixes.</summary>
    public static (int X, int Y) DecodeLastSignificantCoeff(
        HevcCabacDecoder cabac,
        HevcContextModels ctx,
        int log2TrafoSize,
        int cIdx)
    {
        System.ArgumentNullException.ThrowIfNull(cabac);
        System.ArgumentNullException.ThrowIfNull(ctx);

        // Luma examples: log2 2 gives offset 0 and shift 0, log2 3 gives 3 and 1, log2 4 gives 6
        // and 1, log2 5 gives 10 and 1. Chroma always uses offset 15 with shift log2 − 2.
        int ctxOffset;
        int ctxShift;
        if (cIdx == 0)
        {
            // Luma context offset and shift, spec sec. 9.3.4.2.3.
            ctxOffset = 3 * (log2TrafoSize - 2) + ((log2TrafoSize - 1) >> 2);
            ctxShift = (log2TrafoSize + 1) >> 2;
        }
        else
        {
            ctxOffset = 15;
            ctxShift = log2TrafoSize - 2;
        }

        // A 32×32 block has cMax 9, so its prefix reads contexts no further than ctxOffset + 4.
        int cMax = (log2TrafoSize << 1) - 1;
        int prefixX = DecodePrefix(cabac, ctx.LastSignificantX, cMax, ctxOffset, ctxShift);
        int prefixY = DecodePrefix(cabac, ctx.LastSignificantY, cMax, ctxOffset, ctxShift);

        // Both prefixes are read before either suffix, in the order the encoder writes them.
        // Coordinates come back in coded order.
        int x = DecodeLastSuffix(cabac, prefixX);
        int y = DecodeLastSuffix(cabac, prefixY);
        return (x, y);
    }

    /// <summary>
    /// Truncated unary prefix with per-bin contexts, capped at
    /// <paramref name="cMax"/>.
    /// </summary>
    private static int DecodePrefix(
        HevcCabacDecoder cabac,
        HevcCabacContext[] contexts,
        int cMax,
        int ctxOffset,
        int ctxShift)
    {
        int prefix = 0;
        while (prefix < cMax && cabac.DecodeDecision(ref contexts[ctxOffset + (prefix >> ctxShift)]) == 1)
        {
            prefix++;
        }

        return prefix;
    }

    /// <summary>
    /// Context index of a significant-coefficient flag (spec sec. 9.3.4.2.5);
    /// chroma contexts follow the 27 luma ones.
    /// </summary>
    public static int SignificantCoeffContext(
        int xC,
        int yC,
        int log2TrafoSize,
        int cIdx,
        int scanIdx, // 0 diag, 1 horiz, 2 vert
        int prevCsbf) // 0..3
    {
        // This parses as (1 << log2TrafoSize) >> 2, the width in 4×4 sub-blocks, which is 1 for a
        // 4×4 block.
        int sbWidth = 1 << log2TrafoSize >> 2;
        int ctxIdxMap;
        if (sbWidth == 1)
        {
            ctxIdxMap = CtxIdxMap[(yC << 2) + xC];
        }
        else if (xC + yC == 0)
        {
            ctxIdxMap = 0;
        }
        else
        {
            int xS = xC >> 2;
            int yS = yC >> 2;
            int xP = xC & 3;
            int yP = yC & 3;

            // prevCsbf 1 makes the context depend on the row, 2 on the column, and 3 gives 2
            // everywhere.
            switch (prevCsbf)
            {
                case 0:
                    ctxIdxMap = xP + yP >= 3 ? 0 : xP + yP > 0 ? 1 : 2;
                    break;
                case 1:
                    ctxIdxMap = yP == 0 ? 2 : yP == 1 ? 1 : 0;
                    break;
                case 2:
                    ctxIdxMap = xP == 0 ? 2 : xP == 1 ? 1 : 0;
                    break;
                default:
                    ctxIdxMap = 2;
                    break;
            }

            if (cIdx == 0)
            {
                if (xS + yS > 0)
                {
                    ctxIdxMap += 3;
                }

                // Example: luma 16×16 at (5, 2) with prevCsbf 0. xP + yP is 3, giving 0; the
                // non-first sub-block adds 3 and a width of 4 adds 21, for a total of 24.
                ctxIdxMap += sbWidth == 2 ? scanIdx == 0 ? 9 : 15 : 21;
            }
            else
            {
                ctxIdxMap += sbWidth == 2 ? 9 : 12;
            }
        }

        return cIdx == 0 ? ctxIdxMap : 27 + ctxIdxMap;
    }

    /// <summary>
    /// Decode one transform unit's coefficients (sec. 7.3.8.11) with the
    /// further options of the full overload switched off.
    /// </summary>
    public static int[] DecodeResidual(
        HevcCabacDecoder cabac,
        HevcContextModels ctx,
        int log2TrafoSize,
        int cIdx,
        int scanIdx,
        bool signDataHiding)
    {
        return DecodeResidual(cabac, ctx, log2TrafoSize, cIdx, scanIdx, signDataHiding, false, out _);
    }

    /// <summary>
    /// Remaining absolute level: a bypass unary prefix (more than 18 ones
    /// yield 0), then a Rice suffix below prefix 4 or an escape suffix above.
    /// </summary>
    private static int DecodeCoeffAbsLevelRemaining(HevcCabacDecoder cabac, int riceParam)
    {
        int prefix = 0;
        while (cabac.DecodeBypass() == 1)
        {
            prefix++;
            if (prefix > 18)
            {
                return 0;
            }
        }

        if (prefix <= 3)
        {
            // With riceParam 1, prefix 3 gives 6 or 7, prefix 4 starts at 8, and prefix 5 covers
            // 12..19 with a 3-bit suffix, so the ranges join without gaps.
            return (prefix << riceParam) + ReadBits(cabac, riceParam);
        }

        int suffix = ReadBits(cabac, prefix - 3 + riceParam);
        return (((1 << (prefix - 3)) + 2) << riceParam) + suffix;
    }

    /// <summary>Fixed-length suffix of a last-position prefix above 3.</summary>
    private static int DecodeLastSuffix(HevcCabacDecoder cabac, int prefix)
    {
        if (prefix <= 3)
        {
            return prefix;
        }

        // Example: prefix 4 gives 4..5, prefix 5 gives 6..7 and prefix 6 gives 8..11.
        int nbits = (prefix >> 1) - 1;
        int bits = ReadBits(cabac, nbits);
        return (1 << nbits) * (2 + (prefix & 1)) + bits;
    }

    /// <summary>k-th order Exp-Golomb value from bypass bins.</summary>
    private static int DecodeExpGolomb(HevcCabacDecoder cabac, int k)
    {
        int value = 0;
        // The bin is read before k is tested, so one bin is consumed even when k has reached 32.
        // Example with k 0: bins 1, 1, 0 give 3 plus 2 bits, so 3..6.
        while (cabac.DecodeBypass() == 1 && k < 32)
        {
            value += 1 << k;
            k++;
        }

        if (k > 0)
        {
            value += ReadBits(cabac, k);
        }

        return value;
    }

    /// <summary><paramref name="count"/> bypass bins, most significant first.</summary>
    private static int ReadBits(HevcCabacDecoder cabac, int count)
    {
        int r = 0;
        for (int i = 0; i < count; i++)
        {
            r = (r << 1) | cabac.DecodeBypass();
        }

        return r;
    }

    /// <summary>Position of <c>(xC, yC)</c> in a scan, or 0 when absent.</summary>
    private static int IndexCurrent(
        (int X, int Y)[] scan,
        int xC,
        int yC)
    {
        for (int i = 0; i < scan.Length; i++)
        {
            if (scan[i].X == xC && scan[i].Y == yC)
            {
                return i;
            }
        }

        // A position at index 0 and an absent position both return 0.
        return 0;
    }

    /// <summary>
    /// Scan index: vertical (2) for intra modes 6..14, horizontal (1) for
    /// 22..30, in 4×4 blocks and in 8×8 luma blocks; diagonal (0) everywhere
    /// else.
    /// </summary>
    /// <param name="chroma444">
    /// True when 4:4:4 chroma lets an 8×8 chroma block take the same
    /// vertical/horizontal test luma uses.
    /// </param>
    public static int ScanIndex(int log2TrafoSize, int mode, int cIdx = 0, bool chroma444 = false)
    {
        if (log2TrafoSize == 2 || (log2TrafoSize == 3 && (cIdx == 0 || chroma444)))
        {
            if (mode >= 6 && mode <= 14)
            {
                return 2;
            }

            if (mode >= 22 && mode <= 30)
            {
                return 1;
            }
        }

        return 0;
    }

    // ctxIdxMap for 4×4 blocks, indexed by (yC << 2) + xC.
    private static readonly int[] CtxIdxMap =
        [0, 1, 4, 5, 2, 3, 4, 5, 6, 6, 8, 8, 7, 7, 8, 99];
}

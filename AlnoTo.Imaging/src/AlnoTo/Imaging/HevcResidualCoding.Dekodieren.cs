/*
 * Reads one transform block's coefficients from the CABAC decoder, and reads the signed QP delta
 * of a coding unit. DecodeResidual first locates the last significant coefficient. It then walks
 * the 4×4 sub-blocks from that one back to the DC sub-block. In each it reads the coded flag and
 * the significance flags, then the greater1, greater2, sign and remaining passes, each in reverse
 * scan order within the sub-block. The greater1 state c1 carries from one sub-block with
 * coefficients to the next, so the passes and sub-blocks must be read in exactly this order.
 */
using System;

namespace AlnoTo.Imaging;

public static partial class HevcResidualCoding
{
    /// <summary>
    /// residual_coding (7.3.8.11) eines Transformationsblocks: transform_skip_flag, letzte
    /// Position, Unterblock-Kennzeichen, sig/greater1/greater2, Vorzeichen (bei
    /// Vorzeichenversteckung das erste aus der Paritaet) und coeff_abs_level_remaining.
    /// Liefert die Koeffizienten zeilenweise (Index y · size + x).
    /// </summary>
    public static int[] DecodeResidual(HevcCabacDecoder cabac, HevcContextModels ctx,
        int log2TrafoSize, int cIdx, int scanIdx, bool signDataHiding, bool transformSkipEnabled,
        out bool transformSkip)
    {
        ArgumentNullException.ThrowIfNull(cabac);
        ArgumentNullException.ThrowIfNull(ctx);
        int size = 1 << log2TrafoSize;
        var coeffs = new int[size * size];

        // Only 4×4 blocks carry the flag, with context 0 for luma and context 1 for both chroma
        // components. For larger blocks, or when transform skip is disabled, it stays false and no
        // bin is read.
        transformSkip = transformSkipEnabled && log2TrafoSize == 2
            && cabac.DecodeDecision(ref ctx.TransformSkipFlag[cIdx == 0 ? 0 : 1]) == 1;

        (int lastX, int lastY) = DecodeLastSignificantCoeff(cabac, ctx, log2TrafoSize, cIdx);
        // Bei vertikaler Abtastung stehen x und y vertauscht im Strom.
        if (scanIdx == 2)
            (lastX, lastY) = (lastY, lastX);

        int sbWidth = size >> 2;
        (int X, int Y)[] subScan = HevcScanOrder.Build(scanIdx, sbWidth);
        (int X, int Y)[] scan4 = HevcScanOrder.Build(scanIdx, 4);
        // Sub-block and in-block positions come from separate scans. For a last coefficient at (9,
        // 6) in a 16×16 block, the sub-block is (2, 1) and the position inside it is (1, 2).
        int lastSubBlock = IndexOf(subScan, lastX >> 2, lastY >> 2);
        int lastScanPos = IndexOf(scan4, lastX & 3, lastY & 3);

        // Records which sub-blocks were coded, so that the right and lower neighbours can be
        // consulted when choosing the coded_sub_block_flag and significance contexts.
        var codedSubBlock = new bool[sbWidth * sbWidth];
        // greater1Ctx des zuletzt bearbeiteten Unterblocks; 1 vor dem ersten.
        int c1 = 1;
        // Per-sub-block scratch indexed by scan position 0..15; it is cleared before each
        // sub-block is used.
        Span<bool> sig = stackalloc bool[16];
        Span<int> absLevel = stackalloc int[16];
        Span<bool> negative = stackalloc bool[16];

        for (int i = lastSubBlock; i >= 0; i--)
        {
            int xS = subScan[i].X, yS = subScan[i].Y;
            bool right = xS + 1 < sbWidth && codedSubBlock[yS * sbWidth + xS + 1];
            bool below = yS + 1 < sbWidth && codedSubBlock[(yS + 1) * sbWidth + xS];

            bool inferSbDc = false;
            bool coded;
            // Only sub-blocks strictly between the DC sub-block and the one holding the last
            // coefficient carry coded_sub_block_flag, and both ends are treated as coded. The
            // context adds 1 when the right or lower neighbour was coded and 2 for chroma.
            if (i < lastSubBlock && i > 0)
            {
                int csbfCtx = (right || below ? 1 : 0) + (cIdx > 0 ? 2 : 0);
                coded = cabac.DecodeDecision(ref ctx.CodedSubBlockFlag[csbfCtx]) == 1;
                inferSbDc = true;
            }
            else
            {
                coded = true;
            }
            codedSubBlock[yS * sbWidth + xS] = coded;

            sig.Clear();
            absLevel.Clear();
            int prevCsbf = (right ? 1 : 0) | (below ? 2 : 0);
            int startPos = 15;
            // The last coefficient is known to be significant from its position, so its flag is
            // set here and reading starts one position earlier.
            if (i == lastSubBlock)
            {
                startPos = lastScanPos - 1;
                sig[lastScanPos] = true;
            }

            if (coded)
            {
                for (int n = startPos; n >= 0; n--)
                {
                    int xC = (xS << 2) + scan4[n].X;
                    int yC = (yS << 2) + scan4[n].Y;
                    // When the coded flag was read as 1 and no position from 15 down to 1 turned
                    // out significant, position 0 is not read but inferred significant.
                    if (n > 0 || !inferSbDc)
                    {
                        int sigCtx = SignificantCoeffContext(xC, yC, log2TrafoSize, cIdx, scanIdx, prevCsbf);
                        sig[n] = cabac.DecodeDecision(ref ctx.SignificantCoeffFlag[sigCtx]) == 1;
                        if (sig[n])
                            inferSbDc = false;
                    }
                    else
                    {
                        // Der DC des Unterblocks ist signifikant, wenn sonst keiner es war.
                        sig[n] = true;
                    }
                }
            }

            int firstSigScanPos = 16, lastSigScanPos = -1, numGreater1 = 0, lastGreater1ScanPos = -1;
            // Context set is 0 for the DC sub-block and all chroma, and 2 otherwise. It goes up by
            // one when the previous sub-block with coefficients ended with c1 = 0, that is, after
            // a greater1 flag of 1.
            int ctxSet = (i == 0 || cIdx > 0) ? 0 : 2;
            bool anySig = false;
            for (int n = 15; n >= 0; n--)
            {
                if (!sig[n])
                    continue;
                if (!anySig)
                {
                    anySig = true;
                    if (c1 == 0)
                        ctxSet++;
                    c1 = 1;
                }
                absLevel[n] = 1;
                // Only the first eight significant coefficients in reverse scan order get a
                // greater1 flag. c1 steps 1, 2, 3 over flags of 0 and drops to 0 for good after a
                // 1: flags 0, 0, 0, 1, 0 use c1 = 1, 2, 3, 3, 0.
                if (numGreater1 < 8)
                {
                    int ctxInc = ctxSet * 4 + c1 + (cIdx > 0 ? 16 : 0);
                    int flag = cabac.DecodeDecision(ref ctx.CoeffAbsLevelGreater1[ctxInc]);
                    numGreater1++;
                    if (flag == 1)
                    {
                        absLevel[n] = 2;
                        c1 = 0;
                        // The first greater1 hit in reverse order is the only position that later
                        // receives a greater2 flag.
                        if (lastGreater1ScanPos == -1)
                            lastGreater1ScanPos = n;
                    }
                    else if (c1 > 0 && c1 < 3)
                    {
                        c1++;
                    }
                }
                if (lastSigScanPos == -1)
                    lastSigScanPos = n;
                firstSigScanPos = n;
            }
            if (!anySig)
                continue;

            // Sign hiding applies when the highest and lowest significant positions lie more than
            // three apart. The sign at the lowest position is then not read.
            bool signHidden = signDataHiding && lastSigScanPos - firstSigScanPos > 3;
            if (lastGreater1ScanPos != -1)
            {
                int ctxInc = ctxSet + (cIdx > 0 ? 4 : 0);
                if (cabac.DecodeDecision(ref ctx.CoeffAbsLevelGreater2[ctxInc]) == 1)
                    absLevel[lastGreater1ScanPos] = 3;
            }

            negative.Clear();
            for (int n = 15; n >= 0; n--)
            {
                if (sig[n] && (!signHidden || n != firstSigScanPos))
                    negative[n] = cabac.DecodeBypass() == 1;
            }

            int numSigCoeff = 0, sumAbsLevel = 0, riceParam = 0;
            for (int n = 15; n >= 0; n--)
            {
                if (!sig[n])
                    continue;
                int baseLevel = absLevel[n];
                int level = baseLevel;
                // Remaining is read only when the flags reached their cap: 3 at the greater2
                // position or 2 elsewhere among the first eight, and always beyond the eighth,
                // where no flags were read and the base is 1.
                int threshold = numSigCoeff < 8 ? (n == lastGreater1ScanPos ? 3 : 2) : 1;
                if (baseLevel == threshold)
                {
                    int remaining = DecodeCoeffAbsLevelRemaining(cabac, riceParam);
                    level = baseLevel + remaining;
                    // The Rice parameter grows by one when a level exceeds 3·2^k, up to 4. With k
                    // = 0, a level of 4 raises it to 1, and a following level of 7 raises it to 2.
                    if (level > 3 * (1 << riceParam))
                        riceParam = Math.Min(riceParam + 1, 4);
                }
                int value = negative[n] ? -level : level;
                // The lowest significant position is reached last in this loop, so sumAbsLevel
                // then covers the whole sub-block. An odd sum turns the unread, positive sign
                // negative.
                if (signHidden)
                {
                    sumAbsLevel += level;
                    if (n == firstSigScanPos && (sumAbsLevel & 1) == 1)
                        value = -value;
                }
                int xC = (xS << 2) + scan4[n].X;
                int yC = (yS << 2) + scan4[n].Y;
                coeffs[yC * size + xC] = value;
                numSigCoeff++;
            }
        }
        return coeffs;
    }

    /// <summary>
    /// cu_qp_delta_abs (Praefix TU mit cMax 5, erstes Bin Kontext 0, weitere Kontext 1;
    /// darueber EG0-Suffix im Bypass) und danach cu_qp_delta_sign_flag. Liefert das
    /// vorzeichenbehaftete CuQpDeltaVal, wie es der Aufrufer auf den QP-Vorhersager addiert.
    /// </summary>
    public static int DecodeCuQpDeltaAbs(HevcCabacDecoder cabac, HevcContextModels ctx)
    {
        ArgumentNullException.ThrowIfNull(cabac);
        ArgumentNullException.ThrowIfNull(ctx);
        int prefix = 0;
        // Truncated unary prefix of up to five bins: bins 1, 1, 0 give 2, while five 1s give 5 and
        // an EG0 suffix is then added.
        while (prefix < 5 && cabac.DecodeDecision(ref ctx.CuQpDeltaAbs[prefix == 0 ? 0 : 1]) == 1)
            prefix++;
        int abs = prefix;
        if (prefix > 4)
            abs += DecodeExpGolomb(cabac, 0);
        // The sign bin is present only for a nonzero value.
        if (abs > 0 && cabac.DecodeBypass() == 1)
            abs = -abs;
        return abs;
    }
}

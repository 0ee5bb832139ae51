/*
 * Reads the residual syntax of one transform block from a CABAC decoder. The last significant
 * position arrives as two context-coded truncated-unary prefixes, then their bypass suffixes.
 * Level remainders are Rice or Exp-Golomb bypass codes. A context increment and a scan index
 * select probability models and coefficient order. Context arrays come from the shared
 * HevcContextModels object, so each decoded decision updates state seen by later calls. The bin
 * order must match HevcResidualEncoder bit for bit.
 */
using System;

namespace AlnoTo.Imaging;

/// <summary>
/// CABAC-Residuumdekodierung nach Recommendation 7.3.8.11. Reihenfolge konform zum
/// Standard: last_sig_coeff_x/y zuerst, dann RemR rückwärts (greater1Flag, nach
/// erstem Eintrag greater2Flag), dann Vorzeichenkarten (regulär oder verborgen) und
/// coeff_abs_level_remaining.
/// </summary>
public static partial class HevcResidualCoding
{
    /// <summary>4x4-Kontextindex-Map (Fig. 9-50).</summary>
    private static readonly int[] CtxIdxMap4x4 =
    [
        0, 1, 4, 5,
        2, 3, 4, 5,
        6, 6, 8, 8,
        7, 7, 8, 99
    ];

    /// <summary>
    /// Dekodiert das letzte signifikante Koeffizient-Position X,Y (Prefix + FL-Suffix).
    /// </summary>
    public static (int X, int Y) DecodeLastSignificantCoeff(HevcCabacDecoder cabac, HevcContextModels ctx,
        int log2TrafoSize, int cIdx)
    {
        ArgumentNullException.ThrowIfNull(cabac);
        ArgumentNullException.ThrowIfNull(ctx);
        int ctxOffset, ctxShift;
        if (cIdx == 0)
        {
            // Luma contexts are grouped per block size. log2 3 gives offset 3 and shift 1, so bins
            // 0-1, 2-3 and 4 use contexts 3, 4 and 5. log2 5 gives offset 10.
            ctxOffset = 3 * (log2TrafoSize - 2) + ((log2TrafoSize - 1) >> 2);
            ctxShift = (log2TrafoSize + 1) >> 2;
        }
        else
        {
            // Chroma uses contexts from 15 onward and widens the shift with block size; log2 4
            // makes every four bins share one context.
            ctxOffset = 15;
            ctxShift = log2TrafoSize - 2;
        }
        // This is the largest prefix value. log2 5 gives 9, which reaches position 31.
        int cMax = (log2TrafoSize << 1) - 1;

        int prefX = DecodeLastPrefix(cabac, ctx.LastSignificantX, cMax, ctxOffset, ctxShift);
        int prefY = DecodeLastPrefix(cabac, ctx.LastSignificantY, cMax, ctxOffset, ctxShift);
        // Both suffixes are read only after both prefixes, the same order in which the encoder
        // writes them.
        int x = ResolveLastPosition(cabac, prefX);
        int y = ResolveLastPosition(cabac, prefY);
        return (x, y);
    }

    /// <summary>sig_coeff_flag ctxInc (Tabelle 9-50) einer Kleinuntermatrix-Position.</summary>
    public static int SignificantCoeffContext(int xC, int yC, int log2TrafoSize, int cIdx, int scanIdx, int prevCsbf)
    {
        // The shifts bind left to right, so this is the block width divided by 4, i.e. the number
        // of 4x4 sub-blocks per row.
        int sbWidth = 1 << log2TrafoSize >> 2;
        int sigCtx;
        if (sbWidth == 1)
        {
            // 4x4 blocks take the context straight from the table, indexed row-major by yC*4+xC.
            sigCtx = CtxIdxMap4x4[yC << 2 | xC];
        }
        else if (xC + yC == 0)
        {
            // The first position of a larger block gets 0 before the chroma offset, so chroma ends
            // at 27.
            sigCtx = 0;
        }
        else
        {
            // Splits the position into sub-block coordinates and the position inside its 4x4
            // sub-block.
            int xS = xC >> 2, yS = yC >> 2;
            int xP = xC & 3, yP = yC & 3;
            // prevCsbf picks the pattern. 0 grades by distance from the sub-block's top-left, 1 by
            // row, 2 by column, and any other value gives 2.
            sigCtx = prevCsbf switch
            {
                0 => xP + yP >= 3 ? 0 : xP + yP > 0 ? 1 : 2,
                1 => yP == 0 ? 2 : yP == 1 ? 1 : 0,
                2 => xP == 0 ? 2 : xP == 1 ? 1 : 0,
                _ => 2,
            };

            if (cIdx == 0)
            {
                // Example: luma 16x16 (sbWidth 4) at xC 5, yC 2 with prevCsbf 0. xP+yP is 3, so
                // the base is 0; adding 3 for a sub-block other than the first and then 21 gives
                // 24.
                if (xS + yS > 0) sigCtx += 3;
                sigCtx += sbWidth == 2 ? (scanIdx == 0 ? 9 : 15) : 21;
            }
            else
            {
                sigCtx += sbWidth == 2 ? 9 : 12;
            }
        }

        // Chroma increments are placed after the luma ones by adding 27.
        return cIdx == 0 ? sigCtx : 27 + sigCtx;
    }

    /// <summary>Dekodiert den Koeffizientenblock in der durch scanIdx gegebenen Reihenfolge.</summary>
    public static int[] DecodeResidual(HevcCabacDecoder cabac, HevcContextModels ctx,
        int log2TrafoSize, int cIdx, int scanIdx, bool signDataHiding)
        => DecodeResidual(cabac, ctx, log2TrafoSize, cIdx, scanIdx, signDataHiding, false, out _);

    /// <summary>Dekodiert coeff_abs_level_remaining (Rice-Prefix bis 3, Exp-Golomb darüber).</summary>
    private static int DecodeCoeffAbsLevelRemaining(HevcCabacDecoder cabac, int cRiceParam)
    {
        int prefix = 0;
        // The prefix is the count of 1 bypass bins before a 0. More than 18 ones stop reading and
        // return 0.
        while (cabac.DecodeBypass() == 1)
        {
            prefix++;
            if (prefix > 18)
                return 0; // Fehlerschutz bei ungueltigen Bitstroemen.
        }
        if (prefix <= 3)
            return (prefix << cRiceParam) + DecodeBypassBits(cabac, cRiceParam);

        // Above 3, the suffix widens by one bit per prefix step and continues the Rice ranges.
        // With cRiceParam 1, prefix 3 covers 6-7, prefix 4 covers 8-11 and prefix 5 covers 12-19.
        int suffixLen = prefix - 3 + cRiceParam;
        int suffix = DecodeBypassBits(cabac, suffixLen);
        int offset = ((1 << (prefix - 3)) + 3 - 1) << cRiceParam;
        return offset + suffix;
    }

    private static int IndexOf((int X, int Y)[] scan, int x, int y)
    {
        // Linear search for a coordinate in a scan table; an absent coordinate yields 0, the same
        // as the first entry.
        for (int i = 0; i < scan.Length; i++)
            if (scan[i].X == x && scan[i].Y == y)
                return i;
        return 0;
    }

    /// <summary>Last-Prefix: TU(cMax) mit kontextualisierten Bins.</summary>
    private static int DecodeLastPrefix(HevcCabacDecoder cabac, HevcCabacContext[] contexts, int cMax,
        int ctxOffset, int ctxShift)
    {
        int value = 0;
        // Truncated unary: counts 1 bins, each using context ctxOffset + (binIdx >> ctxShift). No
        // terminating bin is read once cMax is reached.
        while (value < cMax && cabac.DecodeDecision(ref contexts[ctxOffset + (value >> ctxShift)]) == 1)
            value++;
        return value;
    }

    /// <summary>Prefix &lt;= 3 ist die Position, sonst Prefix-Suffix-Zusammensetzung.</summary>
    private static int ResolveLastPosition(HevcCabacDecoder cabac, int prefix)
    {
        if (prefix <= 3)
            return prefix;
        // Prefixes above 3 select a range whose base depends on prefix parity. Prefix 7 gives a
        // 2-bit suffix on base 12, covering 12-15; prefix 6 covers 8-11.
        int suffixLen = (prefix >> 1) - 1;
        int suffix = DecodeBypassBits(cabac, suffixLen);
        return (1 << suffixLen) * (2 + (prefix & 1)) + suffix;
    }

    private static int DecodeExpGolomb(HevcCabacDecoder cabac, int k)
    {
        int value = 0;
        // Each leading 1 adds 2^k and lengthens the suffix by one bit, and k stops growing at 32.
        // Example: k 0 with bins 1, 1, 0 gives 3 plus a 2-bit suffix, so 3-6.
        while (cabac.DecodeBypass() == 1 && k < 32)
        {
            value += 1 << k;
            k++;
        }
        if (k > 0)
            value += DecodeBypassBits(cabac, k);
        return value;
    }

    private static int DecodeBypassBits(HevcCabacDecoder cabac, int count)
    {
        int value = 0;
        // Reads count bypass bins, most significant first; count 0 returns 0.
        for (int i = 0; i < count; i++)
            value = (value << 1) | cabac.DecodeBypass();
        return value;
    }

    /// <summary>Scan-Index aus intra_pred_mode.</summary>
    public static int ScanIndex(int log2TrafoSize, int mode, int cIdx = 0, bool chroma444 = false)
    {
        // Mode-dependent scans apply only to 4x4 blocks and 8x8 luma, or to 8x8 chroma when
        // chroma444 is set. Every other block uses scan 0.
        bool applies = log2TrafoSize == 2 || (log2TrafoSize == 3 && (cIdx == 0 || chroma444));
        if (!applies)
            return 0;
        // Modes 6-14 select scan 2 and modes 22-30 select scan 1; mode 10 on a 4x4 block returns
        // 2.
        if (mode is >= 6 and <= 14) return 2;
        if (mode is >= 22 and <= 30) return 1;
        return 0;
    }
}

/*
 * Codes one transform block's coefficients through an IAv1SymbolCoder; when a target array is
 * given, each call is handed the symbol that target implies, and the returned symbol drives the
 * result. Read codes the skip flag, then the end of block via ReadEob, then base levels and
 * magnitude symbols in reverse scan order, then signs and Exp-Golomb remainders in forward order.
 * Last, it stores the cumulative level and dc category in the shared Av1CoefficientContext, whose
 * rows must already hold the earlier blocks.
 */
using System;
using System.Collections.Generic;

namespace AlnoTo.Imaging;

/// <summary>
/// Sequential coefficient decoding per the reference decoder's
/// av1_read_coeffs_txb: end of block, non-zero levels, signs and
/// Exp-Golomb high levels.
/// </summary>
internal static class Av1CoefficientReader
{
    private const int MaxGolombLength = 21;
    internal const int MaxLevel = 0xFFFFF;

    internal static Av1CoefficientBlock Read(IAv1SymbolCoder reader, Av1CoefficientCdfs cdfs,
        Av1CoefficientContext context, int plane, int x4, int y4,
        Av1TransformSize size, Av1TransformType type, int planeBlockWidth, int planeBlockHeight,
        Func<Av1TransformType>? resolveType = null, int[]? target = null)
    {
        ArgumentNullException.ThrowIfNull(reader);
        ArgumentNullException.ThrowIfNull(cdfs);
        ArgumentNullException.ThrowIfNull(context);

        var sizeContext = Av1TransformSizeInfo.SizeContext(size);
        var ptype = plane > 0 ? 1 : 0;
        var width = Av1TransformSizeInfo.Width(size);
        var height = Av1TransformSizeInfo.Height(size);
        var is64 = size is Av1TransformSize.Tx16x64 or Av1TransformSize.Tx64x16;
        // An 8x8 block gives 64 positions, 64x64 is capped at 1024, and 16x64 or 64x16 give 512;
        // quant is laid out on the adjusted size of at most 32x32.
        var segEob = is64 ? 512 : Math.Min(1024, width * height);
        var quant = new int[Math.Min(32, width) * Math.Min(32, height)];

        var allZero = context.AllZeroContext(plane, size, x4, y4, planeBlockWidth, planeBlockHeight);
        // The skip symbol is 1 unless the target has a non-zero value, and a skipped block zeroes
        // its context span.
        if (reader.Symbol(cdfs.TxbSkip[sizeContext][allZero], target != null && !IstLeer(target) ? 0 : 1) != 0)
        {
            context.Update(plane, size, x4, y4, 0, 0);
            return new Av1CoefficientBlock(0, quant, 0, 0);
        }

        // resolveType runs only for blocks that are not skipped.
        if (resolveType is not null)
        {
            type = resolveType();
        }
        var scan = Av1ScanOrder.For(size, type);
        // The end of block lies one past the target's last non-zero scan position.
        var supportEob = target == null ? 0 : LetzteStelle(target, scan, segEob) + 1;
        var eob = ReadEob(reader, cdfs, size, type, sizeContext, ptype, segEob, supportEob);

        // Base levels and then magnitudes, in reverse scan order.
        for (var c = eob - 1; c >= 0; c--)
        {
            var pos = scan[c];
            var levelMax = target == null ? 0 : Math.Min(Math.Abs(target[pos]), 15);
            int level;
            if (c == eob - 1)
            {
                // The last coefficient is non-zero, so it codes level - 1 with an end-of-block
                // context (38..41 shifted to 0..3).
                var baseContext = Av1CoefficientContext.BaseContext(size, type, quant, pos, c, true)
                    - Av1CoefficientContext.BaseContexts + Av1CoefficientContext.EobContexts;
                level = reader.Symbol(cdfs.CoeffBaseEob[sizeContext][ptype][baseContext],
                    Math.Max(0, Math.Min(levelMax, 3) - 1)) + 1;
            }
            else
            {
                var baseContext = Av1CoefficientContext.BaseContext(size, type, quant, pos, c, false);
                level = reader.Symbol(cdfs.CoeffBase[sizeContext][ptype][baseContext],
                    Math.Min(levelMax, 3));
            }
            // A level of 3 takes up to four symbols of 0..3 and stops at the first one below 3.
            // Target 7 codes 3 (reaching 6), then 1 (reaching 7).
            if (level > Av1CoefficientContext.BaseLevels)
            {
                var brContext = Av1CoefficientContext.BrContext(size, type, quant, pos);
                var brCdf = cdfs.CoeffBr[Math.Min(sizeContext, 3)][ptype][brContext];
                var residual = levelMax - level;
                for (var idx = 0; idx < Av1CoefficientContext.BrSymbols; idx++)
                {
                    var symbol = reader.Symbol(brCdf, Math.Clamp(residual, 0, 3));
                    residual -= symbol;
                    level += symbol;
                    if (symbol < 3)
                    {
                        break;
                    }
                }
            }
            quant[pos] = level;
        }

        // Signs and high-level Exp-Golomb, in forward scan order.
        var culLevel = 0;
        var dcCategory = 0;
        for (var c = 0; c < eob; c++)
        {
            var pos = scan[c];
            var neg = false;
            var dcNegativeTarget = target != null && target[pos] < 0;
            if (quant[pos] != 0)
            {
                // Only the first scan position gets a context-coded sign; the others use a plain
                // bit.
                if (c == 0)
                {
                    var sign = reader.Symbol(cdfs.DcSign[ptype][context.DcSignContext(plane, size, x4, y4)],
                        dcNegativeTarget ? 1 : 0) != 0;
                    neg = sign;
                }
                else
                {
                    neg = reader.Bool(dcNegativeTarget);
                }
            }
            // Level 15 continues in Exp-Golomb, and Golomb returns at least 1, so target 15 codes
            // 1 and target 20 codes 6.
            if (quant[pos] > 14)
            {
                var golombTarget = target == null ? 0 : Math.Abs(target[pos]) - Av1CoefficientContext.BaseRange - 2;
                quant[pos] = Golomb(reader, golombTarget) + Av1CoefficientContext.BaseRange + 2;
            }
            if (pos == 0 && quant[pos] > 0)
            {
                dcCategory = neg ? 1 : 2;
            }
            // The value is masked to 20 bits before it joins the cumulative level, which is capped
            // at 63.
            quant[pos] &= MaxLevel;
            culLevel += quant[pos];
            if (neg)
            {
                quant[pos] = -quant[pos];
            }
        }
        culLevel = Math.Min(63, culLevel);
        context.Update(plane, size, x4, y4, culLevel, dcCategory);
        return new Av1CoefficientBlock(eob, quant, culLevel, dcCategory);
    }

    /// <summary>Reads the end-of-block position (reference read_eob).</summary>
    private static int ReadEob(IAv1SymbolCoder reader, Av1CoefficientCdfs cdfs, Av1TransformSize size,
        Av1TransformType type, int txSzCtx, int ptype, int segEob, int targetEob)
    {
        // The table is chosen by log2 of the count minus 4: 4x4 uses EobPt16, 16x64 uses EobPt512,
        // and 32x32 or larger uses EobPt1024.
        var eobMulti = Math.Min(Av1TransformSizeInfo.WidthLog2(size), 5)
            + Math.Min(Av1TransformSizeInfo.HeightLog2(size), 5) - 4;
        var twoDimensional = Av1CoefficientContext.ClassOf(type) == Av1TransformClass.TwoDimensional;
        var classIndex = twoDimensional ? 0 : 1;
        var eobPtCdf = eobMulti switch
        {
            0 => cdfs.EobPt16[ptype][classIndex],
            1 => cdfs.EobPt32[ptype][classIndex],
            2 => cdfs.EobPt64[ptype][classIndex],
            3 => cdfs.EobPt128[ptype][classIndex],
            4 => cdfs.EobPt256[ptype][classIndex],
            5 => cdfs.EobPt512[ptype],
            _ => cdfs.EobPt1024[ptype]
        };
        // The target splits into a class and an offset. Target 10 gives bits 5 and offset 1; eobPt
        // 5 makes the base 9, the context bit (1 >> 2) & 1 is 0, then the plain bits at shifts 1
        // and 0 are 0 and 1, so eob becomes 10.
        var bits = targetEob <= 2 ? Math.Max(targetEob, 1) : FloorLog2(targetEob - 1) + 2;
        var offset = targetEob - (bits < 2 ? bits : (1 << (bits - 2)) + 1);
        var eobPtSymbol = reader.Symbol(eobPtCdf, bits - 1) + 1;
        var eobPt = eobPtSymbol;
        var eob = eobPt < 2 ? eobPt : (1 << (eobPt - 2)) + 1;
        var extra = Math.Max(-1, eobPt - 3);
        if (extra >= 0)
        {
            if (reader.Symbol(cdfs.EobExtra[txSzCtx][ptype][eobPt - 3],
                (offset >> extra) & 1) != 0)
            {
                eob += 1 << extra;
            }
            for (var idx = 1; idx < Math.Max(0, eobPt - 2); idx++)
            {
                extra = Math.Max(0, eobPt - 2) - 1 - idx;
                if (reader.Bool(((offset >> extra) & 1) != 0))
                {
                    eob += 1 << extra;
                }
            }
        }
        return Math.Clamp(eob, 0, segEob);
    }

    /// <summary>Exp-Golomb coding of a coefficient level above the base range.</summary>
    private static int Golomb(IAv1SymbolCoder reader, int target)
    {
        // A run of false bits ended by a true one, capped at 21, sets how many suffix bits follow
        // the implicit leading 1.
        var bits = target >= 1 ? FloorLog2(target) + 1 : 1;
        var length = 0;
        while (length < MaxGolombLength)
        {
            if (reader.Bool(length + 1 >= bits))
            {
                break;
            }
            length++;
        }
        length++;
        var x = 1;
        for (var idx = length - 2; idx >= 0; idx--)
        {
            x = (x << 1) | (reader.Bool(((target >> idx) & 1) != 0) ? 1 : 0);
        }
        return x;
    }

    /// <summary>Whether every value is zero.</summary>
    private static bool IstLeer(int[] werte)
    {
        foreach (var wert in werte)
        {
            if (wert != 0)
            {
                return false;
            }
        }
        return true;
    }

    /// <summary>The last scan index (below the segment end) holding a non-zero value, or 0.</summary>
    private static int LetzteStelle(int[] werte, IReadOnlyList<int> scan, int segEob)
    {
        // An all-zero array returns 0, so the end-of-block target becomes 1.
        for (var index = Math.Min(scan.Count, segEob) - 1; index >= 0; index--)
        {
            if (werte[scan[index]] != 0)
            {
                return index;
            }
        }
        return 0;
    }

    /// <summary>
    /// Returns -1 for zero or negative input; 9 gives 3.
    /// </summary>
    private static int FloorLog2(int value)
    {
        var result = -1;
        while (value > 0)
        {
            value >>= 1;
            result++;
        }
        return result;
    }
}

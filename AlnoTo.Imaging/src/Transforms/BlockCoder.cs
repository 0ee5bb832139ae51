/*
 * Codes one transform block's coefficients through the coder H against the probability tables. It
 * codes a skip flag, then the end-of-block position, then coefficient magnitudes in reverse scan
 * order, then signs and large remainders in forward scan order. When a target array is given, each
 * call passes the symbol that target implies, and the block is rebuilt from the symbols the coder
 * returns. CoefficientContext supplies the neighbour-based table rows and is then updated with the
 * block's capped level sum and DC sign, so each call changes what the next neighbouring block
 * sees.
 */
namespace Transforms;

using System;
using System.Collections.Generic;
using AlnoTo.Kompression;

internal static class BlockCoder
{
    /// <summary>
    /// Caps the prefix in ReadGolomb at 21 false results.
    /// </summary>
    private const int MaxGolombLength = 21;
    /// <summary>
    /// Keeps only the low 20 bits of each level before it is summed and signed.
    /// </summary>
    internal const int CoefMask = 1048575;

    internal static CodingResult CodeBlock(H coder, ProbabilityTables tables, CoefficientContext context, int plane, int column, int row, h size, I type, int blockWidth, int blockHeight, Func<I>? resolveType = null, int[]? target = null)
    {
        ArgumentNullException.ThrowIfNull(coder, Resources.Messages.aF());
        ArgumentNullException.ThrowIfNull(tables, Resources.Messages.af());
        ArgumentNullException.ThrowIfNull(context, Resources.Messages.aG());
        int sizeContext = LogScale.Midpoint(size);
        int planeType = plane > 0 ? 1 : 0;
        int txWidth = LogScale.Exponent(size);
        int txHeight = LogScale.Mantissa(size);
        // Sizes 17 and 18 cap the end of block at 512. Other sizes use the product, capped at
        // 1024, so 16 by 16 gives 256 and 64 by 64 gives 1024.
        int maxEob = ((int)size is 17 or 18) ? 512 : Math.Min(1024, txWidth * txHeight);

        // Both sides are clamped to 32, so a 64 by 16 size gets 512 entries; CoefficientContext
        // indexes this array through ClosestBlockSize, which clamps the same way.
        int[] levels = new int[Math.Min(32, txWidth) * Math.Min(32, txHeight)];
        int skipContext = context.BlockContextIndex(plane, size, column, row, blockWidth, blockHeight);
        // The skip symbol passed is 0 when target holds a nonzero value and 1 otherwise, including
        // a null target. A nonzero result ends the block with eob 0, all-zero levels and zeroed
        // neighbour state.
        if (coder.A((Span<ushort>)tables.A()[sizeContext][skipContext], target != null && !BlockCoder.IsAllZero(target) ? 0 : 1) != 0)
        {
            context.UpdateContext(plane, size, column, row, 0, 0);
            return new(0, levels, 0, 0);
        }

        // The type is resolved only for blocks that are not skipped, and it then replaces the type
        // argument for the scan and every context.
        if (resolveType != null)
        {
            type = resolveType();
        }

        int[] scan = ScanOrder.GetScan(size, type);
        // LastNonZeroIndex returns 0 when nothing nonzero lies within maxEob, so targetEob is then
        // 1.
        int targetEob = target == null ? 0 : BlockCoder.LastNonZeroIndex(target, scan, maxEob) + 1;
        int eob = BlockCoder.ReadEndOfBlock(coder, tables, size, type, sizeContext, planeType, maxEob, targetEob);
        // First pass, from the end of block backwards: only non-negative magnitudes are stored
        // here, so LevelContext, which takes no absolute values, sees magnitudes. Cells not yet
        // reached still hold 0.
        for (int scanIndex = eob - 1; scanIndex >= 0; scanIndex--)
        {
            int position = scan[scanIndex];
            int targetLevel = target == null ? 0 : Math.Min(Math.Abs(target[position]), 15);
            int level;
            if (scanIndex == eob - 1)
            {
                // CoefficientCost returns 38 to 41 for the last position, so this picks CDF rows 0
                // to 3. The symbol is offset by one so the last coefficient is at least 1; for
                // example, targetLevel 2 is sent as 1.
                int lastContext = CoefficientContext.CoefficientCost(size, type, levels, position, scanIndex, true) - 42 + 4;
                level = coder.A((Span<ushort>)tables.e()[sizeContext][planeType][lastContext], Math.Max(0, Math.Min(targetLevel, 3) - 1)) + 1;
            }
            else
            {
                int baseContext = CoefficientContext.CoefficientCost(size, type, levels, position, scanIndex, false);
                level = coder.A((Span<ushort>)tables.F()[sizeContext][planeType][baseContext], Math.Min(targetLevel, 3));
            }
            // Levels above 2 grow by up to four range symbols of 0 to 3, stopping at the first one
            // below 3, so a level can reach 15. With targetLevel 7 and the coder returning what it
            // is given, 3 plus 3 gives 6, then plus 1 gives 7 and the loop stops.
            if (level > 2)
            {
                int rangeContext = CoefficientContext.LevelContext(size, type, levels, position);
                // The range tables are indexed with sizeContext capped at 3.
                ushort[] rangeCdf = tables.G()[Math.Min(sizeContext, 3)][planeType][rangeContext];
                int rounds = 4;
                int remaining = targetLevel - level;
                for (int round = 0; round < rounds; round++)
                {
                    int increment = coder.A((Span<ushort>)rangeCdf, Math.Clamp(remaining, 0, 3));
                    remaining -= increment;
                    level += increment;
                    if (increment < 3)
                    {
                        break;
                    }
                }
            }
            levels[position] = level;
        }
        int levelSum = 0;
        int dcSign = 0;
        // Second pass, in forward scan order, adds signs and remainders above 14. It runs after
        // the first pass so that all level contexts were taken from unsigned magnitudes.
        for (int scanIndex = 0; scanIndex < eob; scanIndex++)
        {
            int position = scan[scanIndex];
            bool negative = false;
            bool targetNegative = target != null && target[position] < 0;
            if (levels[position] != 0)
            {
                // Only nonzero levels carry a sign. The first scan position uses a CDF chosen by
                // the neighbours' DC signs; the others use a plain bool call.
                negative = scanIndex == 0 ? coder.A((Span<ushort>)tables.f()[planeType][context.NeighborActivity(plane, size, column, row)], targetNegative ? 1 : 0) != 0 : coder.A(targetNegative);
            }
            // A level of 15 marks a remainder: ReadGolomb codes the absolute target minus 14,
            // which is at least 1. For example, target -20 sends 6, restores 20, and the sign is
            // applied afterwards.
            if (levels[position] > 14)
            {
                int golombTarget = target == null ? 0 : Math.Abs(target[position]) - 14;
                levels[position] = BlockCoder.ReadGolomb(coder, golombTarget) + 14;
            }
            // dcSign is 1 for a negative DC, 2 for a positive one, and stays 0 when DC is zero;
            // CoefficientContext.ToSign reads it in this form.
            if (position == 0 && levels[position] > 0)
            {
                dcSign = negative ? 1 : 2;
            }
            levels[position] &= BlockCoder.CoefMask;
            levelSum += levels[position];
            if (negative)
            {
                levels[position] = -levels[position];
            }
        }
        // The sum is capped at 63 before it is stored as neighbour context and returned.
        levelSum = Math.Min(63, levelSum);
        context.UpdateContext(plane, size, column, row, levelSum, dcSign);
        return new(eob, levels, levelSum, dcSign);
    }

    /// <summary>
    /// Codes the end of block as a class plus extra bits. For classes of 2 or more, class c starts
    /// at (1 &lt;&lt; (c - 2)) + 1, so class 3 covers 3 and 4 and class 4 covers 5 to 8.
    /// </summary>
    private static int ReadEndOfBlock(H coder, ProbabilityTables tables, h size, I type, int sizeContext, int planeType, int maxEob, int targetEob)
    {
        // Selects the class CDF set from both log2 sides capped at 5. With both at 2 it is 0; with
        // both at 5 it is 6, which falls to the default case.
        int eobMultisize = Math.Min(LogScale.ExponentLog2(size), 5) + Math.Min(LogScale.MantissaLog2(size), 5) - 4;
        int oneDimensional = CoefficientContext.ContextFor(type) != ContextKind.A ? 1 : 0;
        // Targets 0, 1 and 2 map to classes 1, 1 and 2. Larger ones use FloorLog2, so targetEob 7
        // gives class 4 and extra 7 minus 5, which is 2.
        bool small = targetEob <= 2;
        int targetClass = small ? Math.Max(targetEob, 1) : BlockCoder.FloorLog2(targetEob - 1) + 2;
        int targetExtra = targetEob - (targetClass < 2 ? targetClass : (1 << (targetClass - 2)) + 1);

        int eobClass, bitIndex;
        switch (eobMultisize)
        {
            case 0:
                eobClass = coder.A((Span<ushort>)tables.B()[planeType][oneDimensional], targetClass - 1) + 1;
                break;

            case 1:
                eobClass = coder.A((Span<ushort>)tables.b()[planeType][oneDimensional], targetClass - 1) + 1;
                break;

            case 2:
                eobClass = coder.A((Span<ushort>)tables.ym()[planeType][oneDimensional], targetClass - 1) + 1;
                break;

            case 3:
                eobClass = coder.A((Span<ushort>)tables.c()[planeType][oneDimensional], targetClass - 1) + 1;
                break;

            case 4:
                eobClass = coder.A((Span<ushort>)tables.D()[planeType][oneDimensional], targetClass - 1) + 1;
                break;

            // The last two CDF sets are indexed by plane type alone, without the one-dimensional
            // flag.
            case 5:
                eobClass = coder.A((Span<ushort>)tables.d()[planeType], targetClass - 1) + 1;
                break;

            default:
                eobClass = coder.A((Span<ushort>)tables.E()[planeType], targetClass - 1) + 1;
                break;
        }

        int eob = eobClass < 2 ? eobClass : (1 << (eobClass - 2)) + 1;
        int extraBit = Math.Max(-1, eobClass - 3);
        // Classes 3 and above carry class minus 2 extra bits. The top bit goes through a context
        // CDF chosen by class, and the rest follow most significant first as bool calls. For class
        // 4 with extra 2, the top bit adds 2 to 5 and the low bit adds 0, giving 7.
        if (extraBit >= 0)
        {
            if (coder.A((Span<ushort>)tables.a()[sizeContext][planeType][eobClass - 3], (targetExtra >> extraBit) & 1) != 0)
            {
                eob += (1 << extraBit);
            }
            for (int bit = 1; bit < Math.Max(0, eobClass - 2); bit++)
            {
                bitIndex = Math.Max(0, eobClass - 2) - 1 - bit;
                if (coder.A(((targetExtra >> bitIndex) & 1) != 0))
                {
                    eob += (1 << bitIndex);
                }
            }
        }
        // Clamping keeps the passes in CodeBlock within maxEob scan positions.
        return Math.Clamp(eob, 0, maxEob);
    }

    /// <summary>
    /// Codes a value of at least 1 as a run of false results that sets its bit length, then the
    /// bits below the top one. For target 6 the run stops at length 2, length becomes 3, and bits 1
    /// and 0 build 1, 3, then 6. A target below 1 is sent as 1.
    /// </summary>
    private static int ReadGolomb(H coder, int target)
    {
        int targetLength = target >= 1 ? BlockCoder.FloorLog2(target) + 1 : 1;
        int length;
        // At most 21 false results are taken; after that, length becomes 22 and 21 bits follow.
        for (length = 0; length < BlockCoder.MaxGolombLength && !coder.A(length + 1 >= targetLength); length++)
        {
        }
        length++;

        int value = 1;
        for (int bit = length - 2; bit >= 0; bit--)
        {
            value = (value << 1) | (coder.A(((target >> bit) & 1) != 0) ? 1 : 0);
        }

        return value;
    }

    private static bool IsAllZero(int[] values)
    {
        foreach (int value in values)
        {
            if (value != 0)
            {
                return false;
            }
        }

        return true;
    }

    /// <summary>
    /// Walks the scan backwards within limit. It returns 0 both when only the first entry is
    /// nonzero and when none is.
    /// </summary>
    private static int LastNonZeroIndex(int[] values, IReadOnlyList<int> scan, int limit)
    {
        for (int index = Math.Min(scan.Count, limit) - 1; index >= 0; index--)
        {
            if (values[scan[index]] != 0)
            {
                return index;
            }
        }

        return 0;
    }

    /// <summary>
    /// Returns -1 for zero or negative input and 0 for 1.
    /// </summary>
    private static int FloorLog2(int value)
    {
        int result = -1;
        while (value > 0)
        {
            value >>= 1;
            result++;
        }
        return result;
    }
}

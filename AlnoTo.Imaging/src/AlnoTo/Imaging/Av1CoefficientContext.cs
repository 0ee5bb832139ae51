/*
 * Keeps per-plane above and left rows of 4x4 units and derives from them, and from the
 * coefficients decoded so far, the context indices that pick probability tables while one
 * transform block's coefficients are coded. Each unit holds a capped cumulative level and a dc
 * category. Before a block, a caller asks AllZeroContext and DcSignContext. It then calls the
 * static BaseContext and BrContext per scan position with the block's partly filled quant array,
 * and finally calls Update so later blocks see this block's result. Plane or index arguments
 * outside the arrays read as zero, and writes to them are dropped.
 */
using System;

namespace AlnoTo.Imaging;

/// <summary>
/// AV1 coefficient-coding context derivation per the reference decoder's
/// get_txb_ctx / get_nz_map_ctx / get_br_ctx / get_dc_sign_ctx.
/// The tables below are interoperability constants of the codec
/// (2D base-context offsets and scan-position neighbour sets).
/// </summary>
internal sealed class Av1CoefficientContext
{
    /// <summary>
    /// BaseLevels is the highest level the base symbol reaches before magnitude symbols add up to
    /// BaseRange more, so levels above 14 continue in Exp-Golomb.
    /// </summary>
    internal const int BaseLevels = 2;
    internal const int BaseRange = 12;
    internal const int BrSymbols = 4;
    /// <summary>
    /// The four end-of-block contexts sit at the top of BaseContexts (38 to 41); one-dimensional
    /// classes start at BaseContexts2D.
    /// </summary>
    internal const int BaseContexts = 42;
    internal const int BaseContexts2D = 26;
    internal const int EobContexts = 4;

    /// <summary>
    /// Indexed [plane][unit]. The level rows hold the cumulative level passed to Update, and the dc
    /// rows hold the dc category (0 none, 1 negative, 2 positive).
    /// </summary>
    private readonly int[][] _aboveLevel, _aboveDc, _leftLevel, _leftDc;

    internal Av1CoefficientContext(int planes, int miCols, int miRows, int subsamplingX, int subsamplingY)
    {
        Planes = Math.Max(1, planes);
        MiCols = Math.Max(1, miCols);
        MiRows = Math.Max(1, miRows);
        SubsamplingX = subsamplingX;
        SubsamplingY = subsamplingY;
        _aboveLevel = new int[Planes][];
        _aboveDc = new int[Planes][];
        _leftLevel = new int[Planes][];
        _leftDc = new int[Planes][];
        for (var p = 0; p < Planes; p++)
        {
            // The 32 spare entries let Update store the units of a block that overhangs the last
            // column or row.
            _aboveLevel[p] = new int[MiCols + 32];
            _aboveDc[p] = new int[MiCols + 32];
            _leftLevel[p] = new int[MiRows + 32];
            _leftDc[p] = new int[MiRows + 32];
        }
    }

    internal int Planes { get; }

    internal int MiCols { get; }

    internal int MiRows { get; }

    internal int SubsamplingX { get; }

    internal int SubsamplingY { get; }

    /// <summary>The 1D class of a transform type (IDTX is two-dimensional).</summary>
    internal static Av1TransformClass ClassOf(Av1TransformType type) => type switch
    {
        Av1TransformType.VDct or Av1TransformType.VAdst or Av1TransformType.VFlipadst => Av1TransformClass.Vertical,
        Av1TransformType.HDct or Av1TransformType.HAdst or Av1TransformType.HFlipadst => Av1TransformClass.Horizontal,
        _ => Av1TransformClass.TwoDimensional
    };

    /// <summary>The dimension-reduced size used for coefficient coding.</summary>
    internal static Av1TransformSize Adjusted(Av1TransformSize size)
    {
        // Each side is capped at 32, then the enum value with exactly those dimensions is
        // returned, so 64x16 becomes 32x16 and 64x64 becomes 32x32; if none of the 19 values
        // matches, the size comes back unchanged.
        var width = Math.Min(32, Av1TransformSizeInfo.Width(size));
        var height = Math.Min(32, Av1TransformSizeInfo.Height(size));
        for (var value = 0; value < 19; value++)
        {
            var candidate = (Av1TransformSize)value;
            if (Av1TransformSizeInfo.Width(candidate) == width && Av1TransformSizeInfo.Height(candidate) == height)
            {
                return candidate;
            }
        }
        return size;
    }

    internal void ClearAbove(int plane, int x4)
    {
        SetAbove(_aboveLevel, plane, x4, 0);
        SetAbove(_aboveDc, plane, x4, 0);
    }

    internal void ClearLeft(int plane, int y4)
    {
        SetLeft(_leftLevel, plane, y4, 0);
        SetLeft(_leftDc, plane, y4, 0);
    }

    internal void Reset()
    {
        for (var p = 0; p < Planes; p++)
        {
            Array.Clear(_aboveLevel[p]);
            Array.Clear(_aboveDc[p]);
            Array.Clear(_leftLevel[p]);
            Array.Clear(_leftDc[p]);
        }
    }

    /// <summary>The skip (all zero) context.</summary>
    internal int AllZeroContext(int plane, Av1TransformSize size, int x4, int y4,
        int planeBlockWidth, int planeBlockHeight)
    {
        // Neighbour spans are counted in 4x4 units, so a 16x8 transform reads 4 above entries and
        // 2 left entries.
        var w = Av1TransformSizeInfo.Width(size);
        var h = Av1TransformSizeInfo.Height(size);
        var cw = w >> 2;
        var ch = h >> 2;
        // Chroma planes shrink by the subsampling shift, and units past the plane edge are left
        // out of the scans.
        var planeMiCols = plane > 0 ? MiCols >> SubsamplingX : MiCols;
        var planeMiRows = plane > 0 ? MiRows >> SubsamplingY : MiRows;
        if (plane == 0)
        {
            var top = 0;
            for (var i = 0; i < cw; i++)
            {
                if (x4 + i < planeMiCols)
                {
                    top = Math.Max(top, Above(_aboveLevel, plane, x4 + i));
                }
            }
            var left = 0;
            for (var i = 0; i < ch; i++)
            {
                if (y4 + i < planeMiRows)
                {
                    left = Math.Max(left, Left(_leftLevel, plane, y4 + i));
                }
            }
            top = Math.Min(top, 255);
            left = Math.Min(left, 255);
            // A transform that covers the whole plane block gets 0. Otherwise the context grows
            // with the neighbour maxima: top 0 and left 5 give 3, top 2 and left 3 give 4, top 2
            // and left 9 give 5, and both above 3 give 6.
            if (planeBlockWidth == w && planeBlockHeight == h)
            {
                return 0;
            }
            if (top == 0 && left == 0)
            {
                return 1;
            }
            if (top == 0 || left == 0)
            {
                return 2 + (Math.Max(top, left) > 3 ? 1 : 0);
            }
            if (Math.Max(top, left) <= 3)
            {
                return 4;
            }
            if (Math.Min(top, left) <= 3)
            {
                return 5;
            }
            return 6;
        }

        // Chroma only asks whether any level or dc entry is non-zero on each side, giving 7 to 9,
        // and adds 3 when the plane block is larger than the transform, so its 7 to 12 never
        // overlap luma's 0 to 6.
        var aboveAny = 0;
        var leftAny = 0;
        for (var i = 0; i < cw; i++)
        {
            if (x4 + i < planeMiCols)
            {
                aboveAny |= Above(_aboveLevel, plane, x4 + i) | Above(_aboveDc, plane, x4 + i);
            }
        }
        for (var i = 0; i < ch; i++)
        {
            if (y4 + i < planeMiRows)
            {
                leftAny |= Left(_leftLevel, plane, y4 + i) | Left(_leftDc, plane, y4 + i);
            }
        }
        var context = (aboveAny != 0 ? 1 : 0) + (leftAny != 0 ? 1 : 0) + 7;
        if (planeBlockWidth * planeBlockHeight > w * h)
        {
            context += 3;
        }
        return context;
    }

    /// <summary>The dc sign context (three values), from the neighbour dc categories.</summary>
    internal int DcSignContext(int plane, Av1TransformSize size, int x4, int y4)
    {
        // Category 1 votes -1 and category 2 votes +1. The sign of the sum picks 1, 2 or 0 for a
        // tie; for example, above 1 and 1 with left 2 sum to -1, giving 1.
        int Vote(int sign) => sign == 1 ? -1 : sign == 2 ? 1 : 0;

        var cw = Av1TransformSizeInfo.Width(size) >> 2;
        var ch = Av1TransformSizeInfo.Height(size) >> 2;
        var planeMiCols = plane > 0 ? MiCols >> SubsamplingX : MiCols;
        var planeMiRows = plane > 0 ? MiRows >> SubsamplingY : MiRows;
        var dcSign = 0;
        for (var i = 0; i < cw; i++)
        {
            if (x4 + i < planeMiCols)
            {
                dcSign += Vote(Above(_aboveDc, plane, x4 + i));
            }
        }
        for (var i = 0; i < ch; i++)
        {
            if (y4 + i < planeMiRows)
            {
                dcSign += Vote(Left(_leftDc, plane, y4 + i));
            }
        }
        return dcSign < 0 ? 1 : dcSign > 0 ? 2 : 0;
    }

    /// <summary>The base level context for a scan position.</summary>
    internal static int BaseContext(Av1TransformSize size, Av1TransformType type,
        int[] quant, int pos, int c, bool isEob)
    {
        var adjusted = Adjusted(size);
        var widthLog2 = Av1TransformSizeInfo.WidthLog2(adjusted);
        var width = 1 << widthLog2;
        var height = Av1TransformSizeInfo.Height(adjusted);
        // At the end of block only c counts: 0 gives 38, up to an eighth of the area gives 39,
        // above a quarter gives 41, and anything else gives 40. For 8x8 (area 64), c = 5 gives 39
        // and c = 20 gives 41.
        if (isEob)
        {
            if (c == 0)
            {
                return BaseContexts - 4;
            }
            if (c <= (height << widthLog2) / 8)
            {
                return BaseContexts - 3;
            }
            return c > (height << widthLog2) / 4 ? BaseContexts - 1 : BaseContexts - 2;
        }

        // Other positions sum min(|level|, 3) over neighbours at non-negative row and column
        // offsets within the adjusted block; quant entries not yet written are still zero.
        var transformClass = ClassOf(type);
        var row = pos >> widthLog2;
        var col = pos - (row << widthLog2);
        var magnitude = 0;
        var neighbours = SignificanceNeighbours[(int)transformClass];
        for (var i = 0; i < neighbours.Length; i++)
        {
            var r = row + neighbours[i][0];
            var column = col + neighbours[i][1];
            if (r >= 0 && column >= 0 && r < height && column < width)
            {
                magnitude += Math.Min(Math.Abs(quant[(r << widthLog2) + column]), 3);
            }
        }
        // Halved with rounding and capped at 4, so a magnitude of 3 gives 2. In two-dimensional
        // classes, position 0 is always 0 and other positions add the aspect table entry at
        // (min(row,4), min(col,4)): for example, 2 + 6 = 8 at row 1, column 2 of a square block.
        var context = Math.Min((magnitude + 1) >> 1, 4);
        if (transformClass == Av1TransformClass.TwoDimensional)
        {
            if (row == 0 && col == 0)
            {
                return 0;
            }
            return context + OffsetsFor(size)[Math.Min(row, 4)][Math.Min(col, 4)];
        }
        // One-dimensional classes add 26 plus 5 per row (vertical) or column (horizontal), up to
        // 2, giving 26 to 40.
        var index = transformClass == Av1TransformClass.Vertical ? row : col;
        return context + BaseContexts2D + 5 * Math.Min(index, 2);
    }

    /// <summary>The coefficient magnitude (level) context for a scan position.</summary>
    internal static int BrContext(Av1TransformSize size, Av1TransformType type, int[] quant, int pos)
    {
        // Summed without Abs; the reader's first pass stores unsigned levels, which is what this
        // reads.
        var adjusted = Adjusted(size);
        var widthLog2 = Av1TransformSizeInfo.WidthLog2(adjusted);
        var width = Av1TransformSizeInfo.Width(adjusted);
        var height = Av1TransformSizeInfo.Height(adjusted);
        var row = pos >> widthLog2;
        var col = pos - (row << widthLog2);
        var transformClass = ClassOf(type);
        var magnitude = 0;
        var neighbours = MagnitudeNeighbours[(int)transformClass];
        for (var i = 0; i < neighbours.Length; i++)
        {
            var r = row + neighbours[i][0];
            var column = col + neighbours[i][1];
            if (r >= 0 && column >= 0 && r < height && column < width)
            {
                magnitude += Math.Min(quant[r * width + column], 15);
            }
        }
        // Neighbours 3, 3 and 4 sum to 10, which gives (11 >> 1) = 5, capped at 6. Position 0 uses
        // this value as is. The low corner (the top-left 2x2 for 2D, the first column for
        // horizontal, the first row otherwise) adds 7, and every other position adds 14, so the
        // range is 0 to 20.
        magnitude = Math.Min((magnitude + 1) >> 1, 6);
        if (pos == 0)
        {
            return magnitude;
        }
        var atCorner = transformClass switch
        {
            Av1TransformClass.TwoDimensional => row < 2 && col < 2,
            Av1TransformClass.Horizontal => col == 0,
            _ => row == 0
        };
        return magnitude + (atCorner ? 7 : 14);
    }

    /// <summary>Stores the coded context values for the written region.</summary>
    internal void Update(int plane, Av1TransformSize size, int x4, int y4,
        int culLevel, int dcCategory)
    {
        // Covers the full unit span, including the units past the plane edge that the context
        // readers skip.
        var w = Av1TransformSizeInfo.Width(size) >> 2;
        var h = Av1TransformSizeInfo.Height(size) >> 2;
        for (var i = 0; i < w; i++)
        {
            SetAbove(_aboveLevel, plane, x4 + i, culLevel);
            SetAbove(_aboveDc, plane, x4 + i, dcCategory);
        }
        for (var i = 0; i < h; i++)
        {
            SetLeft(_leftLevel, plane, y4 + i, culLevel);
            SetLeft(_leftDc, plane, y4 + i, dcCategory);
        }
    }

    /// <summary>The offset table matching the block's aspect (square, wide or tall).</summary>
    private static int[][] OffsetsFor(Av1TransformSize size)
    {
        var width = Av1TransformSizeInfo.Width(size);
        var height = Av1TransformSizeInfo.Height(size);
        if (width == height)
        {
            return SquareOffsets;
        }
        return width > height ? WideOffsets : TallOffsets;
    }

    /// <summary>The two-dimensional base-context offset tables (interoperability constant).</summary>
    private static readonly int[][] SquareOffsets =
    {
        new[] { 0, 1, 6, 6, 21 },
        new[] { 1, 6, 6, 21, 21 },
        new[] { 6, 6, 21, 21, 21 },
        new[] { 6, 21, 21, 21, 21 },
        new[] { 21, 21, 21, 21, 21 }
    };
    private static readonly int[][] WideOffsets =
    {
        new[] { 0, 16, 6, 6, 21 },
        new[] { 16, 16, 6, 21, 21 },
        new[] { 16, 16, 21, 21, 21 },
        new[] { 16, 16, 21, 21, 21 },
        new[] { 16, 16, 21, 21, 21 }
    };
    private static readonly int[][] TallOffsets =
    {
        new[] { 0, 11, 11, 11, 11 },
        new[] { 11, 11, 11, 11, 11 },
        new[] { 6, 6, 21, 21, 21 },
        new[] { 6, 21, 21, 21, 21 },
        new[] { 21, 21, 21, 21, 21 }
    };

    /// <summary>The scan-position neighbour sets (interoperability constant).</summary>
    private static readonly int[][][] SignificanceNeighbours =
    {
        new[] { new[] { 0, 1 }, new[] { 1, 0 }, new[] { 1, 1 }, new[] { 0, 2 }, new[] { 2, 0 } },
        new[] { new[] { 0, 1 }, new[] { 1, 0 }, new[] { 0, 2 }, new[] { 0, 3 }, new[] { 0, 4 } },
        new[] { new[] { 0, 1 }, new[] { 1, 0 }, new[] { 2, 0 }, new[] { 3, 0 }, new[] { 4, 0 } }
    };
    /// <summary>
    /// Offsets are {row, column} pairs, and the outer index is the transform class's numeric value.
    /// </summary>
    private static readonly int[][][] MagnitudeNeighbours =
    {
        new[] { new[] { 0, 1 }, new[] { 1, 0 }, new[] { 1, 1 } },
        new[] { new[] { 0, 1 }, new[] { 1, 0 }, new[] { 0, 2 } },
        new[] { new[] { 0, 1 }, new[] { 1, 0 }, new[] { 2, 0 } }
    };

    /// <summary>
    /// The plane is clamped into range and out-of-row indexes read 0, so callers need not bound x4
    /// or y4.
    /// </summary>
    private int Above(int[][] store, int plane, int index)
    {
        var row = store[Math.Clamp(plane, 0, Planes - 1)];
        return index >= 0 && index < row.Length ? row[index] : 0;
    }

    private int Left(int[][] store, int plane, int index)
    {
        var row = store[Math.Clamp(plane, 0, Planes - 1)];
        return index >= 0 && index < row.Length ? row[index] : 0;
    }

    private void SetAbove(int[][] store, int plane, int index, int value)
    {
        var row = store[Math.Clamp(plane, 0, Planes - 1)];
        if (index >= 0 && index < row.Length)
        {
            row[index] = value;
        }
    }

    private void SetLeft(int[][] store, int plane, int index, int value)
    {
        var row = store[Math.Clamp(plane, 0, Planes - 1)];
        if (index >= 0 && index < row.Length)
        {
            row[index] = value;
        }
    }
}

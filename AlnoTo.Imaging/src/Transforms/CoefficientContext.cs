/*
 * Holds neighbour state for coefficient coding and derives the table rows BlockCoder uses. Per
 * plane it keeps a top line and a left line of level sums and DC signs. UpdateContext writes these
 * lines after each block; BlockContextIndex reads them for the skip CDF and NeighborActivity for
 * the DC sign CDF, and ResetTop, ResetLeft and ClearAll zero them. The static CoefficientCost and
 * LevelContext turn a position and the magnitudes already placed around it into base and range
 * context numbers. Reads and writes clamp the plane and ignore indices outside a line, so border
 * blocks read zeros.
 */
namespace Transforms;

using System;

internal sealed class CoefficientContext
{
    internal const int SplitShift = 2;
    internal const int ModeLimit = 12;
    internal const int ColorDepth = 4;
    internal const int OffsetBase = 42;
    internal const int ContextLimit = 26;
    internal const int TileShift = 4;
    /// <summary>
    /// Each table has one line per plane index below RowCount. Top lines have Width plus 32 entries
    /// and left lines Height plus 32; the extra entries take writes that run past Width or Height,
    /// and writes beyond the line are dropped.
    /// </summary>
    private readonly int[][] topLevels;
    private readonly int[][] topSigns;
    private readonly int[][] leftLevels;
    private readonly int[][] leftSigns;
    private readonly int rowCount;
    private readonly int width;
    private readonly int height;
    private readonly int depth;
    private readonly int planes;

    /// <summary>
    /// Row count, width and height are raised to at least 1 so every line exists. Depth and planes
    /// are kept as given; within this class they serve only as shift amounts for the plane bounds.
    /// </summary>
    internal CoefficientContext(int rowCount, int width, int height, int depth, int planes)
    {
        this.rowCount = Math.Max(1, rowCount);
        this.width = Math.Max(1, width);
        this.height = Math.Max(1, height);
        this.depth = depth;
        this.planes = planes;
        this.topLevels = new int[this.RowCount][];
        this.topSigns = new int[this.RowCount][];
        this.leftLevels = new int[this.RowCount][];
        this.leftSigns = new int[this.RowCount][];
        for (int plane = 0; plane < this.RowCount; plane++)
        {
            this.topLevels[plane] = new int[this.Width + 32];
            this.topSigns[plane] = new int[this.Width + 32];
            this.leftLevels[plane] = new int[this.Height + 32];
            this.leftSigns[plane] = new int[this.Height + 32];
        }
    }

    internal int RowCount
    {
        get
        {
            return this.rowCount;
        }
    }

    internal int Width
    {
        get
        {
            return this.width;
        }
    }

    internal int Height
    {
        get
        {
            return this.height;
        }
    }

    internal int Depth
    {
        get
        {
            return this.depth;
        }
    }

    internal int Planes
    {
        get
        {
            return this.planes;
        }
    }

    /// <summary>
    /// Groups type values into three kinds: F, G and H into B; f, g and h into a; every other value
    /// into A. ReadEndOfBlock treats only A as not one-dimensional, and CoefficientCost applies the
    /// offset tables only to A.
    /// </summary>
    internal static ContextKind ContextFor(I type)
    {
        ContextKind kind;
        switch (type)
        {
            case I.F:
            case I.G:
            case I.H:
                kind = ContextKind.B;
                break;
            case I.f:
            case I.g:
            case I.h:
                kind = ContextKind.a;
                break;
            default:
                kind = ContextKind.A;
                break;
        }
        return kind;
    }

    /// <summary>
    /// Clamps both sides to 32 and searches the first 19 size values for one with those sides. For
    /// example, sides 64 and 16 map to the size with 32 and 16 if one exists; a size with no match
    /// is returned unchanged.
    /// </summary>
    internal static h ClosestBlockSize(h size)
    {
        int clampedWidth = Math.Min(32, LogScale.Exponent(size));
        int clampedHeight = Math.Min(32, LogScale.Mantissa(size));
        for (int index = 0; index < 19; index++)
        {
            h candidate = (h)index;
            if (LogScale.Exponent(candidate) == clampedWidth && LogScale.Mantissa(candidate) == clampedHeight)
            {
                return candidate;
            }
        }
        return size;
    }

    /// <summary>
    /// Zeroes one top entry in both the level line and the sign line.
    /// </summary>
    internal void ResetTop(int plane, int column)
    {
        this.WriteTop(topLevels, plane, column, 0);
        this.WriteTop(topSigns, plane, column, 0);
    }

    internal void ResetLeft(int plane, int row)
    {
        this.WriteLeft(leftLevels, plane, row, 0);
        this.WriteLeft(leftSigns, plane, row, 0);
    }

    /// <summary>
    /// Zeroes every line of every plane, so the blocks that follow see no active neighbours.
    /// </summary>
    internal void ClearAll()
    {
        for (int plane = 0; plane < this.RowCount; plane++)
        {
            Array.Clear(this.topLevels[plane]);
            Array.Clear(this.topSigns[plane]);
            Array.Clear(this.leftLevels[plane]);
            Array.Clear(this.leftSigns[plane]);
        }
    }

    /// <summary>
    /// Returns the skip CDF row: 0 to 6 for plane 0 and 7 to 12 otherwise. It reads txWidth
    /// &gt;&gt; 2 top entries from column and txHeight &gt;&gt; 2 left entries from row. For planes
    /// above 0, the bounds are Width shifted by Depth and Height shifted by Planes, and entries
    /// past them are skipped.
    /// </summary>
    internal int BlockContextIndex(int plane, h size, int column, int row, int blockWidth, int blockHeight)
    {
        int txWidth = LogScale.Exponent(size);
        int txHeight = LogScale.Mantissa(size);
        int columns = txWidth >> 2;
        int rows = txHeight >> 2;
        int planeWidth = plane > 0 ? this.Width >> this.Depth : this.Width;
        int planeHeight = plane > 0 ? this.Height >> this.Planes : this.Height;
        if (plane == 0)
        {
            int topMax = 0;
            int leftMax = 0;
            for (int offset = 0; offset < columns; offset++)
            {
                if (column + offset < planeWidth)
                {
                    topMax = Math.Max(topMax, this.ReadTop(topLevels, plane, column + offset));
                }
            }
            for (int offset = 0; offset < rows; offset++)
            {
                if (row + offset < planeHeight)
                {
                    leftMax = Math.Max(leftMax, this.ReadLeft(leftLevels, plane, row + offset));
                }
            }
            topMax = Math.Min(topMax, 255);
            leftMax = Math.Min(leftMax, 255);
            // A block whose size equals the transform size gets 0 whatever the neighbours hold,
            // although the loops above still run.
            if (blockWidth == txWidth && blockHeight == txHeight)
            {
                return 0;
            }
            // Otherwise the capped maxima pick the row. Both zero gives 1. One zero gives 2 or 3,
            // by whether the other exceeds 3. Both nonzero gives 4 if neither exceeds 3, 6 if both
            // do, and 5 otherwise, so top 5 with left 2 gives 5.
            if (topMax == 0 && leftMax == 0)
            {
                return 1;
            }
            if (topMax == 0 || leftMax == 0)
            {
                return 2 + (Math.Max(topMax, leftMax) <= 3 ? 0 : 1);
            }
            return Math.Max(topMax, leftMax) <= 3 ? 4 : Math.Min(topMax, leftMax) > 3 ? 6 : 5;
        }
        // Other planes only test whether any level or sign is nonzero on each side. The row is 7
        // plus one per active side, plus 3 when the block area exceeds the transform area, so an
        // active top, a quiet left and a larger block give 11.
        int topAny = 0;
        int leftAny = 0;
        for (int offset = 0; offset < columns; offset++)
        {
            if (column + offset < planeWidth)
            {
                topAny |= this.ReadTop(topLevels, plane, column + offset);
                topAny |= this.ReadTop(topSigns, plane, column + offset);
            }
        }
        for (int offset = 0; offset < rows; offset++)
        {
            if (row + offset < planeHeight)
            {
                leftAny |= this.ReadLeft(leftLevels, plane, row + offset);
                leftAny |= this.ReadLeft(leftSigns, plane, row + offset);
            }
        }
        int index = ((topAny != 0) ? 1 : 0) + ((leftAny != 0) ? 1 : 0) + 7;
        if (blockWidth * blockHeight > txWidth * txHeight)
        {
            index += 3;
        }
        return index;
    }

    /// <summary>
    /// Sums the neighbours' DC signs through ToSign over the same spans as BlockContextIndex. A
    /// negative total gives 1, a positive one 2 and zero gives 0; one negative and two positive
    /// neighbours total 1, giving 2.
    /// </summary>
    internal int NeighborActivity(int plane, h size, int column, int row)
    {
        int columns = LogScale.Exponent(size) >> 2;
        int rows = LogScale.Mantissa(size) >> 2;
        int planeWidth = plane > 0 ? this.Width >> this.Depth : this.Width;
        int planeHeight = plane > 0 ? this.Height >> this.Planes : this.Height;
        int signSum = 0;
        for (int offset = 0; offset < columns; offset++)
        {
            if (column + offset < planeWidth)
            {
                signSum += CoefficientContext.ToSign(this.ReadTop(topSigns, plane, column + offset));
            }
        }
        for (int offset = 0; offset < rows; offset++)
        {
            if (row + offset < planeHeight)
            {
                signSum += CoefficientContext.ToSign(this.ReadLeft(leftSigns, plane, row + offset));
            }
        }
        return signSum < 0 ? 1 : signSum > 0 ? 2 : 0;
    }
    /// <summary>
    /// Offsets added to the base context in CoefficientCost for kind A, indexed by row and then
    /// column, each capped at 4. OffsetTableFor picks this table when the unclamped sides are
    /// equal.
    /// </summary>
    private static readonly int[][] SquareOffsets = [
    [
        0,
        1,
        6,
        6,
        21
    ],
    [
        1,
        6,
        6,
        21,
        21
    ],
    [
        6,
        6,
        21,
        21,
        21
    ],
    [
        6,
        21,
        21,
        21,
        21
    ],
    [
        21,
        21,
        21,
        21,
        21
    ]];
    /// <summary>
    /// Picked by OffsetTableFor when txWidth is greater than txHeight.
    /// </summary>
    private static readonly int[][] LandscapeOffsets = [
    [
        0,
        16,
        6,
        6,
        21
    ],
    [
        16,
        16,
        6,
        21,
        21
    ],
    [
        16,
        16,
        21,
        21,
        21
    ],
    [
        16,
        16,
        21,
        21,
        21
    ],
    [
        16,
        16,
        21,
        21,
        21
    ]];
    /// <summary>
    /// Picked by OffsetTableFor when txWidth is smaller than txHeight.
    /// </summary>
    private static readonly int[][] PortraitOffsets = [
    [
        0,
        11,
        11,
        11,
        11
    ],
    [
        11,
        11,
        11,
        11,
        11
    ],
    [
        6,
        6,
        21,
        21,
        21
    ],
    [
        6,
        21,
        21,
        21,
        21
    ],
    [
        21,
        21,
        21,
        21,
        21
    ]];

    /// <summary>
    /// Returns the base CDF row. For the last coefficient it compares scanIndex with the area
    /// rowLimit &lt;&lt; log2Width: with rowLimit 8 and log2Width 3 the area is 64, so index 0
    /// gives 38, up to 8 gives 39, above 16 gives 41 and the rest give 40.
    /// </summary>
    internal static int CoefficientCost(h size, I type, int[] levels, int position, int scanIndex, bool isLast)
    {
        h closest = ClosestBlockSize(size);
        int log2Width = LogScale.ExponentLog2(closest);
        int stride = 1 << log2Width;
        int rowLimit = LogScale.Mantissa(closest);
        if (isLast)
        {
            return scanIndex == 0 ? 38 : scanIndex <= (rowLimit << log2Width) / 8 ? 39 : scanIndex > (rowLimit << log2Width) / 4 ? 41 : 40;
        }
        // Otherwise it sums up to five neighbour magnitudes, each capped at 3 and read with stride
        // 1 << log2Width, then halves the sum rounding up and caps the result at 4.
        ContextKind kind = CoefficientContext.ContextFor(type);
        int rowIndex = position >> log2Width;
        int columnIndex = position - (rowIndex << log2Width);
        int magnitude = 0;
        int[][] neighbors = CoefficientContext.SignificanceNeighbors[(int)kind];
        foreach (int[] neighbor in neighbors)
        {
            int neighborRow = rowIndex + neighbor[0];
            int neighborColumn = columnIndex + neighbor[1];
            if (neighborRow >= 0 && neighborColumn >= 0 && neighborRow < rowLimit && neighborColumn < stride)
            {
                magnitude += Math.Min(Math.Abs(levels[(neighborRow << log2Width) + neighborColumn]), 3);
            }
        }
        int context = Math.Min(magnitude + 1 >> 1, 4);
        // Kind A puts the first position at 0 and adds the shape table elsewhere: in the square
        // table, row 1, column 2 adds 6, so a magnitude sum of 3 gives 2 + 6 = 8. The other kinds
        // add 26 plus 5 per step of row distance (B) or column distance (a), capped at 2 steps,
        // giving 26 to 40.
        if (kind == ContextKind.A)
        {
            return rowIndex == 0 && columnIndex == 0 ? 0 : context + CoefficientContext.OffsetTableFor(size)[Math.Min(rowIndex, 4)][Math.Min(columnIndex, 4)];
        }
        int distance = kind == ContextKind.B ? rowIndex : columnIndex;
        return context + 26 + 5 * Math.Min(distance, 2);
    }

    /// <summary>
    /// Returns the range CDF row from three neighbours, each capped at 15 without absolute values,
    /// halved rounding up and capped at 6. Position 0 gives 0 to 6; elsewhere 7 is added near the
    /// origin and 14 otherwise. Near means row and column below 2 for A, column 0 for a and row 0
    /// for B; for example, a sum of 9 halves to 5, and at row 0, column 3 of kind A this gives 19.
    /// </summary>
    internal static int LevelContext(h size, I type, int[] levels, int position)
    {
        h closest = ClosestBlockSize(size);
        int log2Width = LogScale.ExponentLog2(closest);
        int stride = LogScale.Exponent(closest);
        int rowLimit = LogScale.Mantissa(closest);
        int rowIndex = position >> log2Width;
        int columnIndex = position - (rowIndex << log2Width);
        ContextKind kind = CoefficientContext.ContextFor(type);
        int magnitude = 0;
        int[][] neighbors = CoefficientContext.RangeNeighbors[(int)kind];
        foreach (int[] neighbor in neighbors)
        {
            int neighborRow = rowIndex + neighbor[0];
            int neighborColumn = columnIndex + neighbor[1];
            if (neighborRow >= 0 && neighborColumn >= 0 && neighborRow < rowLimit && neighborColumn < stride)
            {
                magnitude += Math.Min(levels[neighborRow * stride + neighborColumn], 15);
            }
        }
        magnitude = Math.Min(magnitude + 1 >> 1, 6);
        if (position == 0)
        {
            return magnitude;
        }
        bool nearOrigin;
        switch (kind)
        {
            case ContextKind.A:
                nearOrigin = rowIndex < 2 && columnIndex < 2;
                break;
            case ContextKind.a:
                nearOrigin = columnIndex == 0;
                break;
            default:
                nearOrigin = rowIndex == 0;
                break;
        }
        bool useNearOffset = nearOrigin;
        return magnitude + (useNearOffset ? 7 : 14);
    }
    /// <summary>
    /// Row and column offsets, all zero or positive. The first set covers the cell to the right,
    /// below, the diagonal, and two steps along each axis; the second reaches up to four columns to
    /// the right; the third reaches up to four rows down.
    /// </summary>
    private static readonly int[][][] SignificanceNeighbors = [
    [
        [
            0,
            1
        ],
        [
            1,
            0
        ],
        [
            1,
            1
        ],
        [
            0,
            2
        ],
        [
            2,
            0
        ]
    ],
    [
        [
            0,
            1
        ],
        [
            1,
            0
        ],
        [
            0,
            2
        ],
        [
            0,
            3
        ],
        [
            0,
            4
        ]
    ],
    [
        [
            0,
            1
        ],
        [
            1,
            0
        ],
        [
            2,
            0
        ],
        [
            3,
            0
        ],
        [
            4,
            0
        ]
    ]];
    /// <summary>
    /// Three offsets per set: right and below, plus the diagonal, two to the right, or two below.
    /// </summary>
    private static readonly int[][][] RangeNeighbors = [
    [
        [
            0,
            1
        ],
        [
            1,
            0
        ],
        [
            1,
            1
        ]
    ],
    [
        [
            0,
            1
        ],
        [
            1,
            0
        ],
        [
            0,
            2
        ]
    ],
    [
        [
            0,
            1
        ],
        [
            1,
            0
        ],
        [
            2,
            0
        ]
    ]];

    /// <summary>
    /// Writes the block's capped level sum and DC sign into Exponent(size) &gt;&gt; 2 top entries
    /// and Mantissa(size) &gt;&gt; 2 left entries. A skipped block writes zeros. Unlike the reads,
    /// these writes stop only at the line end, not at the plane size.
    /// </summary>
    internal void UpdateContext(int plane, h size, int column, int row, int levelSum, int dcSign)
    {
        int columns = LogScale.Exponent(size) >> 2;
        int rows = LogScale.Mantissa(size) >> 2;
        for (int offset = 0; offset < columns; offset++)
        {
            this.WriteTop(topLevels, plane, column + offset, levelSum);
            this.WriteTop(topSigns, plane, column + offset, dcSign);
        }
        for (int offset = 0; offset < rows; offset++)
        {
            this.WriteLeft(leftLevels, plane, row + offset, levelSum);
            this.WriteLeft(leftSigns, plane, row + offset, dcSign);
        }
    }

    private static int[][] OffsetTableFor(h size)
    {
        int txWidth = LogScale.Exponent(size);
        int txHeight = LogScale.Mantissa(size);
        return txWidth != txHeight ? txWidth <= txHeight ? CoefficientContext.PortraitOffsets : CoefficientContext.LandscapeOffsets : CoefficientContext.SquareOffsets;
    }

    /// <summary>
    /// Clamps the plane into range and returns 0 for any index outside the line, so blocks at the
    /// border read empty neighbours.
    /// </summary>
    private int ReadTop(int[][] table, int plane, int index)
    {
        int[] line = table[Math.Clamp(plane, 0, this.RowCount - 1)];
        return index >= 0 && index < line.Length ? line[index] : 0;
    }

    private int ReadLeft(int[][] table, int plane, int index)
    {
        int[] line = table[Math.Clamp(plane, 0, this.RowCount - 1)];
        return index >= 0 && index < line.Length ? line[index] : 0;
    }

    /// <summary>
    /// Writes to indices outside the line are dropped.
    /// </summary>
    private void WriteTop(int[][] table, int plane, int index, int value)
    {
        int[] line = table[Math.Clamp(plane, 0, this.RowCount - 1)];
        if (index >= 0 && index < line.Length)
        {
            line[index] = value;
        }
    }

    private void WriteLeft(int[][] table, int plane, int index, int value)
    {
        int[] line = table[Math.Clamp(plane, 0, this.RowCount - 1)];
        if (index >= 0 && index < line.Length)
        {
            line[index] = value;
        }
    }

    /// <summary>
    /// Maps the stored DC sign flag: 1 gives -1, 2 gives +1, and anything else gives 0.
    /// </summary>
    internal static int ToSign(int value)
    {
        switch (value)
        {
            case 1:
                return -1;

            case 2:
                return 1;
        }
        return 0;
    }
}

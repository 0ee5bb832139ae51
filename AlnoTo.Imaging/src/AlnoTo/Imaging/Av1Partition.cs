using System;
using System.Collections.Generic;
using System.Linq;

namespace AlnoTo.Imaging;

/// <summary>Structural AV1 partition data.</summary>
public static class Av1Partition
{
    /// <summary>
    /// Indexed by the numeric value of Av1BlockSize, so entry order must match the enum; reordering
    /// or inserting entries changes every size lookup.
    /// </summary>
    private static readonly (int Width, int Height)[] Sizes =
    [
        (4, 4), (4, 8), (8, 4), (8, 8), (8, 16), (16, 8), (16, 16), (16, 32), (32, 16), (32, 32),
        (32, 64), (64, 32), (64, 64), (64, 128), (128, 64), (128, 128), (4, 16), (16, 4), (8, 32),
        (32, 8), (16, 64), (64, 16)
    ];

    /// <summary>Returns AV1's block width for a block size.</summary>
    public static int Width(Av1BlockSize size) => Sizes[(int)size].Width;
    /// <summary>Returns AV1's block height for a block size.</summary>
    public static int Height(Av1BlockSize size) => Sizes[(int)size].Height;
    /// <summary>Returns the width measured in four-sample units.</summary>
    public static int Width4(Av1BlockSize size) => Width(size) >> 2;
    /// <summary>Returns the height measured in four-sample units.</summary>
    public static int Height4(Av1BlockSize size) => Height(size) >> 2;

    /// <summary>Finds a standard block size by dimensions.</summary>
    /// <remarks>Inputs: positive width and height.</remarks>
    public static Av1BlockSize? Find(int width, int height)
    {
        // Linear search; a width and height pair absent from the table, such as 4x32, yields null.
        for (int i = 0; i < Sizes.Length; i++)
            if (Sizes[i].Width == width && Sizes[i].Height == height)
                return (Av1BlockSize)i;
        return null;
    }

    /// <summary>Returns the child block size implied by an AV1 partition type.</summary>
    /// <remarks>Inputs: AV1 partition type and block size; Horizontal4 and Vertical4 use the AV1 four-part subdivision. Three-way partitions require a block of at least 16x16 samples.</remarks>
    public static Av1BlockSize? Subsize(Av1PartitionType type, Av1BlockSize size)
    {
        int w = Width(size), h = Height(size);
        (int childWidth, int childHeight) = type switch
        {
            Av1PartitionType.None => (w, h),
            Av1PartitionType.Horizontal or Av1PartitionType.HorizontalA or Av1PartitionType.HorizontalB => (w, h / 2),
            Av1PartitionType.Vertical or Av1PartitionType.VerticalA or Av1PartitionType.VerticalB => (w / 2, h),
            Av1PartitionType.Split => (w / 2, h / 2),
            Av1PartitionType.Horizontal4 => (w, h / 4),
            Av1PartitionType.Vertical4 => (w / 4, h),
            _ => (0, 0)
        };
        // Children narrower or shorter than 4 samples do not exist; for example, Split of 4x8
        // would give 2x4.
        if (childWidth < 4 || childHeight < 4) return null;
        // A and B partitions mix a half block with two quarter blocks, so the quarter size must
        // exist too; an 8x8 HorizontalA is rejected even though 8x4 exists.
        if ((type is Av1PartitionType.HorizontalA or Av1PartitionType.HorizontalB or Av1PartitionType.VerticalA or Av1PartitionType.VerticalB)
            && (w < 16 || h < 16 || Find(w / 2, h / 2) is null))
            return null;
        // Null when the child shape is not a standard size; for example, Vertical4 of 32x64 gives
        // 8x64.
        return Find(childWidth, childHeight);
    }

    /// <summary>Walks a superblock into explicit leaf blocks, using a caller decision source.</summary>
    /// <remarks>Inputs: superblock dimensions and a callback receiving current block size and frame-boundary flags. Blocks are emitted at their true offsets, so partial right or bottom superblocks are not over-split; the callback must still be deterministic for reproducible coding.</remarks>
    public static IReadOnlyList<Av1Block> Walk(Av1BlockSize size, int miRows, int miCols, System.Func<Av1BlockSize, bool, bool, Av1PartitionType> decide)
    {
        ArgumentNullException.ThrowIfNull(decide);
        var result = new List<Av1Block>();
        Walk(0, 0, size, miRows, miCols, decide, result, 0);
        return result;
    }

    private static void Walk(int row, int col, Av1BlockSize size, int miRows, int miCols, System.Func<Av1BlockSize, bool, bool, Av1PartitionType> decide, List<Av1Block> result, int depth)
    {
        // Blocks that start outside the frame produce nothing, and the depth cap bounds recursion
        // even if Split keeps being chosen.
        if (row >= miRows || col >= miCols || depth > 8) return;
        // Keep AV1/libaom half-units distinct from the sample Width/Height helpers.
        int halfMi = Width4(size) >> 1, quarterMi = halfMi >> 1;
        // Both offsets come from the block width in 4-sample units: a 64x64 block gives halfMi 8
        // and quarterMi 4. half is true when the lower half starts inside the frame, and column
        // likewise for the right half.
        bool half = row + halfMi < miRows;
        bool column = col + halfMi < miCols;
        // Blocks under 8 samples on either side are leaves, and decide is never called for them.
        if (Width(size) < 8 || Height(size) < 8)
        {
            AddBlock(result, row, col, size, miRows, miCols);
            return;
        }
        // Callers cannot request partitions whose syntax AV1 forbids at frame borders.
        var type = ConstrainBoundary(decide(size, half, column), half, column, size);
        var subsize = Subsize(type, size);
        var splitSize = Subsize(Av1PartitionType.Split, size);
        // If the chosen partition has no valid child, or the block cannot split, the whole block
        // becomes one leaf.
        if (subsize is null || splitSize is null) { AddBlock(result, row, col, size, miRows, miCols); return; }
        switch (type)
        {
            case Av1PartitionType.None:
                AddBlock(result, row, col, subsize.Value, miRows, miCols);
                break;
            case Av1PartitionType.Horizontal:
                AddBlock(result, row, col, subsize.Value, miRows, miCols);
                // The second half is emitted only when it starts inside the frame.
                if (half) AddBlock(result, row + halfMi, col, subsize.Value, miRows, miCols);
                break;
            case Av1PartitionType.Vertical:
                AddBlock(result, row, col, subsize.Value, miRows, miCols);
                if (column) AddBlock(result, row, col + halfMi, subsize.Value, miRows, miCols);
                break;
            case Av1PartitionType.Split:
                // Quadrants are visited in raster order: top-left, top-right, bottom-left,
                // bottom-right. Those starting outside the frame are dropped on entry.
                Walk(row, col, splitSize.Value, miRows, miCols, decide, result, depth + 1);
                Walk(row, col + halfMi, splitSize.Value, miRows, miCols, decide, result, depth + 1);
                Walk(row + halfMi, col, splitSize.Value, miRows, miCols, decide, result, depth + 1);
                Walk(row + halfMi, col + halfMi, splitSize.Value, miRows, miCols, decide, result, depth + 1);
                break;
            // Two quarter blocks across the top, then one full-width half below.
            case Av1PartitionType.HorizontalA:
                AddBlock(result, row, col, splitSize.Value, miRows, miCols);
                AddBlock(result, row, col + halfMi, splitSize.Value, miRows, miCols);
                AddBlock(result, row + halfMi, col, subsize.Value, miRows, miCols);
                break;
            // One full-width half on top, then two quarter blocks below.
            case Av1PartitionType.HorizontalB:
                AddBlock(result, row, col, subsize.Value, miRows, miCols);
                AddBlock(result, row + halfMi, col, splitSize.Value, miRows, miCols);
                AddBlock(result, row + halfMi, col + halfMi, splitSize.Value, miRows, miCols);
                break;
            // Two quarter blocks down the left, then one full-height half on the right.
            case Av1PartitionType.VerticalA:
                AddBlock(result, row, col, splitSize.Value, miRows, miCols);
                AddBlock(result, row + halfMi, col, splitSize.Value, miRows, miCols);
                AddBlock(result, row, col + halfMi, subsize.Value, miRows, miCols);
                break;
            // One full-height half on the left, then two quarter blocks down the right.
            case Av1PartitionType.VerticalB:
                AddBlock(result, row, col, subsize.Value, miRows, miCols);
                AddBlock(result, row, col + halfMi, splitSize.Value, miRows, miCols);
                AddBlock(result, row + halfMi, col + halfMi, splitSize.Value, miRows, miCols);
                break;
            case Av1PartitionType.Horizontal4:
                // Strips sit quarterMi apart, at rows 0, 4, 8 and 12 for 64x64. The first strip is
                // always tried, and the rest stop at the first one past the bottom edge.
                for (int i = 0; i < 4; i++)
                {
                    int r = row + i * quarterMi;
                    if (i > 0 && r >= miRows) break;
                    AddBlock(result, r, col, subsize.Value, miRows, miCols);
                }
                break;
            case Av1PartitionType.Vertical4:
                for (int i = 0; i < 4; i++)
                {
                    int c = col + i * quarterMi;
                    if (i > 0 && c >= miCols) break;
                    AddBlock(result, row, c, subsize.Value, miRows, miCols);
                }
                break;
            default:
                AddBlock(result, row, col, size, miRows, miCols);
                break;
        }
    }

    /// <summary>
    /// If both halves are inside, the caller's choice stands; if neither is, the result is Split.
    /// With only the bottom half outside the result is Horizontal unless Split was chosen, and with
    /// only the right half outside it is Vertical unless Split was chosen.
    /// </summary>
    private static Av1PartitionType ConstrainBoundary(Av1PartitionType type, bool half, bool column, Av1BlockSize size) =>
        half && column ? type :
        !half && !column ? Av1PartitionType.Split :
        column && type != Av1PartitionType.Split ? Av1PartitionType.Horizontal :
        half && type != Av1PartitionType.Split ? Av1PartitionType.Vertical :
        Av1PartitionType.Split;

    /// <summary>
    /// Drops any block whose origin lies outside the frame, so callers need not check.
    /// </summary>
    private static void AddBlock(List<Av1Block> result, int row, int col, Av1BlockSize size, int miRows, int miCols)
    {
        if (row < miRows && col < miCols) result.Add(new Av1Block(row, col, size));
    }
}

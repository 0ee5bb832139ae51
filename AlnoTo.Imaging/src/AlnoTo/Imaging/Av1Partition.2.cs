/*
 * Maps block sizes to pixel dimensions through a table indexed by the size's numeric value. It
 * finds sizes by exact dimensions, works out which child size a partition type produces, and
 * flattens a superblock into a list of blocks. Walk starts Recurse at row 0, column 0. At each
 * node, the decide callback picks a partition type, Forced overrides it when the block crosses the
 * bottom or right frame edge, and Subsize checks it. Emit then appends each block whose origin
 * lies inside miRows by miCols. Rows, columns and both limits are counted in 4x4 units. One result
 * list is shared down the recursion and filled in visit order.
 */
namespace AlnoTo.Imaging;

/// <summary>Partitionierung eines Superblocks in Bloecke.</summary>
public static class Av1Partition
{
    /// <summary>
    /// Position i must hold the dimensions of the size whose numeric value is i, because Width and
    /// Height index by (int)size and Find casts the index back. Reordering entries changes every
    /// lookup. All 22 pairs are distinct, and some shapes such as 4x32 or 128x32 are absent.
    /// </summary>
    private static readonly (int Width, int Height)[] Dimensions =
    [
        (4, 4), (4, 8), (8, 4), (8, 8), (8, 16), (16, 8), (16, 16), (16, 32), (32, 16), (32, 32),
        (32, 64), (64, 32), (64, 64), (64, 128), (128, 64), (128, 128), (4, 16), (16, 4), (8, 32), (32, 8),
        (16, 64), (64, 16),
    ];

    /// <summary>Breite der Groesse in Pixeln.</summary>
    public static int Width(Av1BlockSize size) => Dimensions[(int)size].Width;

    /// <summary>Hoehe der Groesse in Pixeln.</summary>
    public static int Height(Av1BlockSize size) => Dimensions[(int)size].Height;

    /// <summary>Breite in 4x4-Einheiten.</summary>
    public static int Width4(Av1BlockSize size) => Width(size) >> 2;

    /// <summary>Hoehe in 4x4-Einheiten.</summary>
    public static int Height4(Av1BlockSize size) => Height(size) >> 2;

    /// <summary>Groesse die genau den Dimensionen entspricht; <c>null</c> wenn nicht zulaessig.</summary>
    public static Av1BlockSize? Find(int width, int height)
    {
        // Linear search over the table. Because no pair repeats, at most one index can match.
        for (var size = 0; size < Dimensions.Length; size++)
        {
            if (Dimensions[size].Width == width && Dimensions[size].Height == height)
            {
                return (Av1BlockSize)size;
            }
        }

        return null;
    }

    /// <summary>Groesse der Partition-Komponenten fuer den Typ; <c>null</c> wenn nicht zulaessig.</summary>
    public static Av1BlockSize? Subsize(Av1PartitionType type, Av1BlockSize size)
    {
        // The parent dimensions are halved or quartered per type. For example, Horizontal4 on
        // 64x64 gives 64x16, which exists, but on 128x128 it gives 128x32, which Find rejects.
        var width = Width(size);
        var height = Height(size);

        int w;
        int h;
        switch (type)
        {
            case Av1PartitionType.None:
                (w, h) = (width, height);
                break;
            // The A and B variants share the half-height or half-width size of their plain form;
            // their extra quarter blocks are checked further down.
            case Av1PartitionType.Horizontal or Av1PartitionType.HorizontalA or Av1PartitionType.HorizontalB:
                (w, h) = (width, height / 2);
                break;
            case Av1PartitionType.Vertical or Av1PartitionType.VerticalA or Av1PartitionType.VerticalB:
                (w, h) = (width / 2, height);
                break;
            case Av1PartitionType.Split:
                (w, h) = (width / 2, height / 2);
                break;
            case Av1PartitionType.Horizontal4:
                (w, h) = (width, height / 4);
                break;
            case Av1PartitionType.Vertical4:
                (w, h) = (width / 4, height);
                break;
            default:
                return null;
        }

        // Children under 4 pixels are refused. For example, Vertical4 on 8x8 would give 2x8 and
        // returns null here.
        if (w < 4 || h < 4)
        {
            return null;
        }

        // This range covers every type whose value lies between HorizontalA and VerticalB. Those
        // layouts also place square blocks of half width and half height, so that size must exist
        // and the parent must be at least 16x16. An 8x8 HorizontalA returns null.
        if (type is >= Av1PartitionType.HorizontalA and <= Av1PartitionType.VerticalB)
        {
            if (width < 16 || height < 16 || Find(width / 2, height / 2) is null)
            {
                return null;
            }
        }

        // Returns null when the computed shape is not in the table, even if both sides are at
        // least 4.
        return Find(w, h);
    }

    /// <summary>Teilt den Superblock rekursiv in Bloecke; <paramref name="decide"/> entscheidet je Knoten.</summary>
    public static IReadOnlyList<Av1Block> Walk(Av1BlockSize size, int miRows, int miCols, Func<Av1BlockSize, bool, bool, Av1PartitionType> decide)
    {
        ArgumentNullException.ThrowIfNull(decide);

        var result = new List<Av1Block>();
        // Depth starts at 0, and the list is filled by side effect.
        Recurse(0, 0, size, miRows, miCols, decide, result, 0);
        return result;
    }

    private static void Recurse(int row, int col, Av1BlockSize size, int miRows, int miCols,
        Func<Av1BlockSize, bool, bool, Av1PartitionType> decide, List<Av1Block> result, int depth)
    {
        // A node whose origin is already outside the frame contributes nothing. Depth above 8
        // stops the recursion, so at most nine levels are visited.
        if (row >= miRows || col >= miCols || depth > 8)
        {
            return;
        }

        // Offsets are derived from the width only and then used for both rows and columns. For
        // 64x64, Width4 is 16, half is 8 and quarter is 4.
        var half = Width4(size) >> 1;
        var quarter = half >> 1;
        // True when the lower half starts inside the frame. For example, row 0, half 8 and miRows
        // 6 give false, so the lower half is cut off.
        var hasRows = row + half < miRows;
        var hasCols = col + half < miCols;

        // Blocks narrower or shorter than 8 pixels are emitted whole without calling decide.
        if (Width(size) < 8 || Height(size) < 8)
        {
            Emit(result, row, col, size, miRows, miCols);
            return;
        }

        // decide sees the size and both edge flags, but its choice only stands when both halves
        // are inside the frame.
        var wanted = Forced(decide(size, hasRows, hasCols), hasRows, hasCols, size);
        var subsize = Subsize(wanted, size);
        // The half-by-half size is needed by Split and by the A and B layouts, and it is computed
        // for every type. If either lookup fails, the node falls back to one block of its own
        // size.
        var childSize = Subsize(Av1PartitionType.Split, size);
        if (subsize is null || childSize is null)
        {
            Emit(result, row, col, size, miRows, miCols);
            return;
        }

        var partitionSize = subsize.Value;
        var quarterSize = childSize.Value;

        switch (wanted)
        {
            case Av1PartitionType.None:
                Emit(result, row, col, partitionSize, miRows, miCols);
                break;
            case Av1PartitionType.Horizontal:
                Emit(result, row, col, partitionSize, miRows, miCols);
                // The second half is only placed when it starts inside the frame. Emit would drop
                // it anyway.
                if (hasRows)
                {
                    Emit(result, row + half, col, partitionSize, miRows, miCols);
                }

                break;
            case Av1PartitionType.Vertical:
                Emit(result, row, col, partitionSize, miRows, miCols);
                if (hasCols)
                {
                    Emit(result, row, col + half, partitionSize, miRows, miCols);
                }

                break;
            case Av1PartitionType.Split:
                // The four quadrants are visited top-left, top-right, bottom-left, bottom-right,
                // with depth raised by one. Each call re-checks its own origin against the frame.
                Recurse(row, col, quarterSize, miRows, miCols, decide, result, depth + 1);
                Recurse(row, col + half, quarterSize, miRows, miCols, decide, result, depth + 1);
                Recurse(row + half, col, quarterSize, miRows, miCols, decide, result, depth + 1);
                Recurse(row + half, col + half, quarterSize, miRows, miCols, decide, result, depth + 1);
                break;
            case Av1PartitionType.HorizontalA:
                // Two quarter blocks sit on top and one half-height block sits below. For 32x32 at
                // the origin, half is 4, giving 16x16 at (0,0) and (0,4) and 32x16 at (4,0).
                Emit(result, row, col, quarterSize, miRows, miCols);
                Emit(result, row, col + half, quarterSize, miRows, miCols);
                Emit(result, row + half, col, partitionSize, miRows, miCols);
                break;
            case Av1PartitionType.HorizontalB:
                Emit(result, row, col, partitionSize, miRows, miCols);
                Emit(result, row + half, col, quarterSize, miRows, miCols);
                Emit(result, row + half, col + half, quarterSize, miRows, miCols);
                break;
            case Av1PartitionType.VerticalA:
                Emit(result, row, col, quarterSize, miRows, miCols);
                Emit(result, row + half, col, quarterSize, miRows, miCols);
                Emit(result, row, col + half, partitionSize, miRows, miCols);
                break;
            case Av1PartitionType.VerticalB:
                Emit(result, row, col, partitionSize, miRows, miCols);
                Emit(result, row, col + half, quarterSize, miRows, miCols);
                Emit(result, row + half, col + half, quarterSize, miRows, miCols);
                break;
            case Av1PartitionType.Horizontal4:
                // Strips are spaced by quarter units. For 32x32, quarter is 2, so 32x8 blocks go
                // to rows 0, 2, 4 and 6. The loop stops at the first strip starting past miRows,
                // and the first strip is left to Emit's own check.
                for (var i = 0; i < 4; i++)
                {
                    var childRow = row + (i * quarter);
                    if (i > 0 && childRow >= miRows)
                    {
                        break;
                    }

                    Emit(result, childRow, col, partitionSize, miRows, miCols);
                }

                break;
            case Av1PartitionType.Vertical4:
                // Same as Horizontal4, turned to columns: strips step by quarter units and stop at
                // the first one past miCols.
                for (var i = 0; i < 4; i++)
                {
                    var childCol = col + (i * quarter);
                    if (i > 0 && childCol >= miCols)
                    {
                        break;
                    }

                    Emit(result, row, childCol, partitionSize, miRows, miCols);
                }

                break;
            default:
                Emit(result, row, col, size, miRows, miCols);
                break;
        }
    }

    /// <summary>
    /// Turns the callback's choice into one that fits the frame edges: the choice is kept when both
    /// halves fit, Split is forced when neither fits, and otherwise only Split or the single split
    /// along the crossed edge is allowed.
    /// </summary>
    private static Av1PartitionType Forced(Av1PartitionType wanted, bool hasRows, bool hasCols, Av1BlockSize size)
    {
        if (hasRows && hasCols)
        {
            return wanted;
        }

        if (!hasRows && !hasCols)
        {
            // Neither the lower nor the right half starts inside, so the block must split into
            // quadrants. Recurse then discards the three quadrants that lie outside.
            return Av1PartitionType.Split;
        }

        // Only the bottom edge is crossed. For example, a 64x64 block at row 0 with miRows 6 and
        // miCols 20 becomes Horizontal unless Split was asked for.
        if (hasCols)
        {
            return wanted == Av1PartitionType.Split ? Av1PartitionType.Split : Av1PartitionType.Horizontal;
        }

        // Only the right edge is crossed, so every choice except Split becomes Vertical.
        return wanted == Av1PartitionType.Split ? Av1PartitionType.Split : Av1PartitionType.Vertical;
    }

    private static void Emit(List<Av1Block> result, int row, int col, Av1BlockSize size, int miRows, int miCols)
    {
        // Only the origin is tested. A block that starts inside but reaches past the frame is kept
        // at its full size.
        if (row >= miRows || col >= miCols)
        {
            return;
        }

        result.Add(new Av1Block(row, col, size));
    }
}

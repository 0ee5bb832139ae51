/*
 * Builds coefficient scan tables in which entry k is the raster index (row * width + col) of the
 * k-th coefficient visited. For chooses diagonal, row or column order from the transform size and
 * type. Sizes with a side of 64 get a diagonal scan of a smaller area with no side above 32. Each
 * call allocates a new array.
 */
namespace AlnoTo.Imaging;

/// <summary>Scan-Reihenfolgen fuer Transformkoeffizienten.</summary>
internal static class Av1ScanOrder
{
    /// <summary>Diagonale Reihenfolge mit der libaom-Randbedingung (default_scan_*_diag): fuer width &gt; height oder width == height mit geradem Diagonalindex verlaeuft der Strich absteigend der Zeile und aufsteigend den Spalten.</summary>
    internal static int[] Diagonal(int width, int height)
    {
        var scan = new int[width * height];
        var index = 0;
        // Walks anti-diagonals where row + col = d. rowMin and rowMax keep the column within
        // 0..width-1 and the row within 0..height-1.
        for (var d = 0; d < width + height - 1; d++)
        {
            var rowMin = Math.Max(0, d - width + 1);
            var rowMax = Math.Min(d, height - 1);
            // For 4x2, diagonal 1 visits index 4 and then 1. In a 4x4, odd diagonal 1 runs 1 then
            // 4, while even diagonal 2 runs 8, 5, 2.
            if (width > height || (width == height && d % 2 == 0))
            {
                for (var row = rowMax; row >= rowMin; row--)
                {
                    scan[index++] = (row * width) + (d - row);
                }
            }
            else
            {
                for (var row = rowMin; row <= rowMax; row++)
                {
                    scan[index++] = (row * width) + (d - row);
                }
            }
        }

        return scan;
    }

    internal static int[] ByRow(int width, int height)
    {
        var scan = new int[width * height];
        var index = 0;
        for (var row = 0; row < height; row++)
        {
            for (var col = 0; col < width; col++)
            {
                // Raster order, so the table is the identity: entry k equals k.
                scan[index++] = (row * width) + col;
            }
        }

        return scan;
    }

    internal static int[] ByColumn(int width, int height)
    {
        var scan = new int[width * height];
        var index = 0;
        for (var col = 0; col < width; col++)
        {
            for (var row = 0; row < height; row++)
            {
                // For width 2 and height 3, the table is 0, 2, 4, 1, 3, 5.
                scan[index++] = (row * width) + col;
            }
        }

        return scan;
    }

    /// <summary>Scan des Block-Transform-Typs (<c>tx_type_to_scan_order</c>): V-Typen zeilenweise, H-Typen spaltenweise, sonst diagonal; 16x64, 64x16 und 64er-Groessen nutzen den Diagonalscan des wirksamen 32er-Teilbands.</summary>
    internal static int[] For(Av1TransformSize size, Av1TransformType type)
    {
        if (size == Av1TransformSize.Tx16x64)
        {
            // Scans only a 16x32 area, 512 positions, instead of the full 1024.
            return Diagonal(16, 32);
        }

        if (size == Av1TransformSize.Tx64x16)
        {
            return Diagonal(32, 16);
        }

        // Handled after the two mixed shapes so that they keep their own 16x32 and 32x16 areas.
        // Any other size SquareUp maps to Tx64x64 scans 32x32.
        if (Av1TransformSizeInfo.SquareUp(size) == Av1TransformSize.Tx64x64)
        {
            return Diagonal(32, 32);
        }

        var width = Av1TransformSizeInfo.Width(size);
        var height = Av1TransformSizeInfo.Height(size);
        // Identity transforms take the diagonal scan even though they have no direction.
        if (type == Av1TransformType.Idtx)
        {
            return Diagonal(width, height);
        }

        // Vertical-only transform types scan row by row, and the horizontal-only types below scan
        // column by column.
        if (type is Av1TransformType.VDct or Av1TransformType.VAdst or Av1TransformType.VFlipadst)
        {
            return ByRow(width, height);
        }

        if (type is Av1TransformType.HDct or Av1TransformType.HAdst or Av1TransformType.HFlipadst)
        {
            return ByColumn(width, height);
        }

        return Diagonal(width, height);
    }
}

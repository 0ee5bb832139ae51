/*
 * Builds coefficient scan orders, each a new array of W * H raster positions (row * W + column) in
 * visiting order. GetScan picks a diagonal, row or column order from the transform size and type.
 */
using System;

namespace Transforms;

internal static class ScanOrder
{
    internal static int[] AntiDiagonalScan(int W, int H)
    {
        var result = new int[W * H];
        int k = 0;
        for (int d = 0; d < W + H - 1; d++)
        {
            // The row range keeps column d - r within 0..W-1.
            int rowStart = Math.Max(0, d - W + 1), rowEnd = Math.Min(d, H - 1);
            // Wide blocks walk every diagonal with row falling, tall blocks with row rising, and
            // square blocks alternate; 2x2 gives 0, 1, 2, 3.
            if (W > H || (W == H && d % 2 == 0))
                for (int r = rowEnd; r >= rowStart; r--) result[k++] = r * W + (d - r);
            else
                for (int r = rowStart; r <= rowEnd; r++) result[k++] = r * W + (d - r);
        }
        return result;
    }

    internal static int[] RowScan(int W, int H)
    {
        var result = new int[W * H];
        int k = 0;
        for (int row = 0; row < H; row++)
            for (int column = 0; column < W; column++)
                result[k++] = row * W + column;
        return result;
    }

    internal static int[] ColumnScan(int W, int H)
    {
        var result = new int[W * H];
        int k = 0;
        for (int column = 0; column < W; column++)
            for (int row = 0; row < H; row++)
                result[k++] = row * W + column;
        return result;
    }

    internal static int[] GetScan(TransformSize size, TransformType type)
    {
        if (size == TransformSize.Tx16x32) return AntiDiagonalScan(16, 32);
        if (size == TransformSize.Tx32x16) return AntiDiagonalScan(32, 16);
        // Any size whose Maximum is Tx64x64 uses a 32x32, 1024-entry order.
        if (LogScale.Maximum(size) == TransformSize.Tx64x64) return AntiDiagonalScan(32, 32);
        int W = LogScale.Exponent(size), H = LogScale.Mantissa(size);
        if (type == TransformType.DctDct) return AntiDiagonalScan(W, H); // DCT_DCT uses the mixed diagonal scan.
        // Vertical types read row by row, horizontal ones column by column; other types use the
        // diagonal.
        if (type == TransformType.VerticalDct || type == TransformType.VerticalAdst || type == TransformType.VerticalFlipAdst) return RowScan(W, H);
        if (type == TransformType.HorizontalDct || type == TransformType.HorizontalAdst || type == TransformType.HorizontalFlipAdst) return ColumnScan(W, H);
        return AntiDiagonalScan(W, H);
    }
}

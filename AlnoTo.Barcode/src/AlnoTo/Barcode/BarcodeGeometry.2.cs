using System;
using System.Collections.Generic;

namespace AlnoTo.Barcode;

/// <summary>
/// An axis-aligned block of dark modules. Together, the returned rectangles
/// cover the symbol's dark modules exactly.
/// <c>X</c>/<c>Y</c> are the upper-left module.
/// </summary>
public readonly record struct BarcodeRectangle(int X, int Y, int Width, int Height);

public static class BarcodeGeometry
{
    /// <summary>
    /// Greedy rectangles covering every dark module exactly once. A horizontal
    /// run takes in its same-row neighbours first, then every following row
    /// whose matching slice is equally dark. A solid bar therefore comes out
    /// as one rectangle.
    /// </summary>
    public static IReadOnlyList<BarcodeRectangle> MergeDarkModules(BarcodeSymbol symbol)
    {
        ArgumentNullException.ThrowIfNull(symbol);

        int width = symbol.Width;
        int height = symbol.Height;
        var consumed = new bool[width, height];
        var rectangles = new List<BarcodeRectangle>();

        for (int y = 0; y < height; y++)
        {
            for (int x = 0; x < width; x++)
            {
                // Skipping consumed modules keeps any module from being covered twice.
                if (consumed[x, y] || !symbol.IsDark(x, y)) { continue; }

                int runWidth = 1;
                // The run stops at the edge, at a light module, or at a consumed one.
                while (x + runWidth < width && !consumed[x + runWidth, y] && symbol.IsDark(x + runWidth, y))
                {
                    runWidth++;
                }

                int runHeight = 1;
                // The width is fixed by the first row, so a lower row that is partly light or
                // consumed ends the rectangle. For example, a 3 x 2 dark block gives one 3 x 2
                // rectangle.
                while (y + runHeight < height && RowIsFree(symbol, consumed, x, y + runHeight, runWidth))
                {
                    runHeight++;
                }

                for (int dy = 0; dy < runHeight; dy++)
                {
                    for (int dx = 0; dx < runWidth; dx++) { consumed[x + dx, y + dy] = true; }
                }

                rectangles.Add(new BarcodeRectangle(x, y, runWidth, runHeight));
            }
        }
        return rectangles;
    }

    private static bool RowIsFree(BarcodeSymbol symbol, bool[,] consumed, int x, int y, int runWidth)
    {
        for (int dx = 0; dx < runWidth; dx++)
        {
            if (consumed[x + dx, y] || !symbol.IsDark(x + dx, y)) { return false; }
        }
        return true;
    }
}

using System;
using System.Collections.Generic;

namespace AlnoTo.Barcode;

/// <summary>
/// Run-merges a dark-module symbol into a small set of axis-aligned
/// rectangles. The merge takes the longest horizontal run first and then
/// extends downwards while every cell in the run is still dark.
/// </summary>
public static class BarcodeGeometry
{
    public static IReadOnlyList<BarcodeRectangle> MergeDarkModules(BarcodeSymbol symbol)
    {
        ArgumentNullException.ThrowIfNull(symbol);

        int width = symbol.Width;
        int height = symbol.Height;
        bool[,] visited = new bool[width, height];
        List<BarcodeRectangle> rectangles = new();

        for (int y = 0; y < height; y++)
        {
            for (int x = 0; x < width; x++)
            {
                // Cells already claimed by an earlier rectangle are skipped, so rectangles never
                // overlap.
                if (visited[x, y] || !symbol.IsDark(x, y))
                {
                    continue;
                }

                int runWidth = 1;
                while (x + runWidth < width && !visited[x + runWidth, y] && symbol.IsDark(x + runWidth, y))
                    runWidth++;

                int runHeight = 1;
                // A row is added only if every cell across the run width is dark and unclaimed, so
                // each rectangle stays entirely dark.
                while (y + runHeight < height && CanExtendDown(symbol, visited, x, y + runHeight, runWidth))
                    runHeight++;

                // Cells are marked before scanning continues, so later scans skip the whole
                // rectangle and not just its top row.
                for (int dy = 0; dy < runHeight; dy++)
                    for (int dx = 0; dx < runWidth; dx++)
                        visited[x + dx, y + dy] = true;

                rectangles.Add(new BarcodeRectangle(x, y, runWidth, runHeight));
            }
        }

        return rectangles;
    }

    private static bool CanExtendDown(BarcodeSymbol symbol, bool[,] visited, int startX, int newY, int width)
    {
        for (int dx = 0; dx < width; dx++)
        {
            if (visited[startX + dx, newY] || !symbol.IsDark(startX + dx, newY))
                return false;
        }
        return true;
    }
}

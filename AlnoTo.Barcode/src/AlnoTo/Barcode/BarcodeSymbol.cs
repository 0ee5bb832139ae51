/*
 * Holds every encoded barcode as one dark/light grid indexed [x, y], with x the column and y the
 * row counted from the top, plus the quiet zone to leave around it. Static factories turn each
 * encoder's output into that grid: the QR wrapper copies through IsDark, and the bool[,] wrappers
 * transpose a [row, column] array. PDF417 rows are stretched vertically, linear patterns become
 * bars, and postal bar states become bands separated by gaps. Each factory sets its own quiet zone
 * in modules, and callers read the grid only through Width, Height and the bounds-checked IsDark.
 */
namespace AlnoTo.Barcode;

/// <summary>
/// A renderable 2-D module grid for a barcode (true = dark), with an explicit quiet zone.
/// </summary>
public sealed class BarcodeSymbol
{
    /// <summary>
    /// Indexed [x, y], so dimension 0 is the width. No member writes to it after construction.
    /// </summary>
    private readonly bool[,] modules;
    private readonly int quietZoneModules;

    private BarcodeSymbol(bool[,] modules, int quietZoneModules)
    {
        this.modules = modules;
        this.quietZoneModules = quietZoneModules;
    }

    public int Width => modules.GetLength(0);

    public int Height => modules.GetLength(1);

    public int QuietZoneModules => quietZoneModules;

    public static BarcodeSymbol FromQr(QrModuleMatrix matrix)
    {
        ArgumentNullException.ThrowIfNull(matrix);
        var grid = new bool[matrix.Size, matrix.Size];
        for (var y = 0; y < matrix.Size; y++)
        {
            for (var x = 0; x < matrix.Size; x++)
            {
                // Copies cell by cell through IsDark, so the grid shares no storage with the QR
                // matrix.
                grid[x, y] = matrix.IsDark(x, y);
            }
        }

        return new BarcodeSymbol(grid, quietZoneModules: 4);
    }

    // Each Pdf417 row becomes rowHeightModules vertical modules.
    public static BarcodeSymbol FromPdf417(Pdf417Symbol symbol, int rowHeightModules = 3)
    {
        ArgumentNullException.ThrowIfNull(symbol);
        // Values below 3 are refused, so each PDF417 row is at least 3 module rows high.
        if (rowHeightModules < 3)
        {
            throw new ArgumentOutOfRangeException(nameof(rowHeightModules), rowHeightModules, "A PDF417 row needs at least 3 valid module rows.");
        }

        var modules = symbol.ToModules();
        var width = symbol.WidthInModules;
        // Module row y of the symbol becomes grid rows y*h to y*h+h-1; with the default h = 3, row
        // 2 fills rows 6, 7 and 8. Light modules need no write because a new bool array starts all
        // false.
        var grid = new bool[width, symbol.Rows * rowHeightModules];
        for (var x = 0; x < width; x++)
        {
            for (var y = 0; y < symbol.Rows; y++)
            {
                if (modules[x, y])
                {
                    for (var r = 0; r < rowHeightModules; r++)
                    {
                        grid[x, (y * rowHeightModules) + r] = true;
                    }
                }
            }
        }

        return new BarcodeSymbol(grid, quietZoneModules: 2);
    }

    /// <summary>Wraps an explicit module grid (true = dark) for symbologies without a wrapper yet.</summary>
    public static BarcodeSymbol FromModules(bool[,] modules, int quietZoneModules)
    {
        ArgumentNullException.ThrowIfNull(modules);
        ArgumentOutOfRangeException.ThrowIfNegative(quietZoneModules);
        if (modules.GetLength(0) == 0 || modules.GetLength(1) == 0)
        {
            throw new ArgumentException("Module grids must have positive dimensions.", nameof(modules));
        }

        // Clones the array, so later changes by the caller do not alter the symbol. The empty
        // check above keeps Width and Height at least 1.
        return new BarcodeSymbol((bool[,])modules.Clone(), quietZoneModules);
    }

    /// <summary>
    /// The input is read as [row, column]: dimension 0 becomes the height, so an array of 10 rows
    /// by 20 columns yields Width 20 and Height 10. The Aztec, DataBar stacked, rMQR and Micro QR
    /// wrappers below use the same transpose and differ only in quiet zone.
    /// </summary>
    public static BarcodeSymbol FromDataMatrix(bool[,] symbol)
    {
        ArgumentNullException.ThrowIfNull(symbol);
        var w = symbol.GetLength(0);
        var h = symbol.GetLength(1);
        var grid = new bool[h, w];
        // Here w counts input rows and h counts input columns, so the outer loop walks rows and
        // the inner loop walks columns, writing each cell transposed.
        for (var y = 0; y < w; y++)
        {
            for (var x = 0; x < h; x++)
            {
                grid[x, y] = symbol[y, x];
            }
        }

        return new BarcodeSymbol(grid, quietZoneModules: 1);
    }

    public static BarcodeSymbol FromAztec(bool[,] symbol)
    {
        ArgumentNullException.ThrowIfNull(symbol);
        var w = symbol.GetLength(0);
        var h = symbol.GetLength(1);
        var grid = new bool[h, w];
        for (var y = 0; y < w; y++)
        {
            for (var x = 0; x < h; x++)
            {
                grid[x, y] = symbol[y, x];
            }
        }

        // Quiet zone is 0 here, unlike 1 or 2 for the other transposed grids.
        return new BarcodeSymbol(grid, quietZoneModules: 0);
    }

    public static BarcodeSymbol FromGs1DataBarStacked(bool[,] symbol)
    {
        ArgumentNullException.ThrowIfNull(symbol);
        var w = symbol.GetLength(0);
        var h = symbol.GetLength(1);
        var grid = new bool[h, w];
        for (var y = 0; y < w; y++)
        {
            for (var x = 0; x < h; x++)
            {
                grid[x, y] = symbol[y, x];
            }
        }

        return new BarcodeSymbol(grid, quietZoneModules: 1);
    }

    public static BarcodeSymbol FromGs1DataBarStackedOmnidirectional(bool[,] symbol)
    {
        ArgumentNullException.ThrowIfNull(symbol);
        var w = symbol.GetLength(0);
        var h = symbol.GetLength(1);
        var grid = new bool[h, w];
        for (var y = 0; y < w; y++)
        {
            for (var x = 0; x < h; x++)
            {
                grid[x, y] = symbol[y, x];
            }
        }

        return new BarcodeSymbol(grid, quietZoneModules: 1);
    }

    public static BarcodeSymbol FromRmqr(bool[,] symbol)
    {
        ArgumentNullException.ThrowIfNull(symbol);
        var w = symbol.GetLength(0);
        var h = symbol.GetLength(1);
        var grid = new bool[h, w];
        for (var y = 0; y < w; y++)
        {
            for (var x = 0; x < h; x++)
            {
                grid[x, y] = symbol[y, x];
            }
        }

        return new BarcodeSymbol(grid, quietZoneModules: 2);
    }

    public static BarcodeSymbol FromMicroQr(bool[,] symbol)
    {
        ArgumentNullException.ThrowIfNull(symbol);
        var w = symbol.GetLength(0);
        var h = symbol.GetLength(1);
        var grid = new bool[h, w];
        for (var y = 0; y < w; y++)
        {
            for (var x = 0; x < h; x++)
            {
                grid[x, y] = symbol[y, x];
            }
        }

        return new BarcodeSymbol(grid, quietZoneModules: 2);
    }

    // Renders a linear module pattern as a width x height grid: every dark module becomes a bar of
    // barHeightModules; bars marked extended reach further down by the guard extension.
    public static BarcodeSymbol FromLinear(LinearBarcodeSymbol symbol, int barHeightModules, int guardExtensionModules = 5)
    {
        ArgumentNullException.ThrowIfNull(symbol);
        ArgumentOutOfRangeException.ThrowIfNegativeOrZero(barHeightModules);
        ArgumentOutOfRangeException.ThrowIfNegative(guardExtensionModules);

        // The extension is added only when at least one bar is marked extended. A pattern without
        // guard bars therefore keeps exactly barHeightModules rows, whatever guardExtensionModules
        // is.
        var extension = symbol.ExtendedBars.Any(b => b) ? guardExtensionModules : 0;
        var height = barHeightModules + extension;
        var width = symbol.WidthInModules;
        var grid = new bool[width, height];
        for (var x = 0; x < width; x++)
        {
            if (symbol.Modules[x])
            {
                // Example: barHeightModules 40 and extension 5 give height 45. An extended dark
                // module fills rows 0-44, any other dark module fills rows 0-39, and light modules
                // stay empty.
                var top = symbol.ExtendedBars[x] ? height : barHeightModules;
                for (var y = 0; y < top; y++)
                {
                    grid[x, y] = true;
                }
            }
        }

        // The grid carries a single quiet zone, so the larger of the two sides is used for both.
        var quietZone = Math.Max(symbol.QuietZoneLeftModules, symbol.QuietZoneRightModules);
        return new BarcodeSymbol(grid, quietZone);
    }

    /// <summary>
    /// Renders postal bars (POSTNET/PLANET/RM4SCC) with a one-module gap between bars: bar i occupies
    /// column 2i, and its state selects a vertical band of the grid so Ascender/Descender bars
    /// stay aligned (heightModules module rows, one third per tracker part).
    /// </summary>
    public static BarcodeSymbol FromPostal(IReadOnlyList<PostalBarState> bars, int heightModules = 9)
    {
        ArgumentNullException.ThrowIfNull(bars);
        if (bars.Count == 0)
        {
            throw new ArgumentException("Postal barcodes need at least one bar.", nameof(bars));
        }
        ArgumentOutOfRangeException.ThrowIfLessThan(heightModules, 3);

        // Integer division: heightModules 9 gives third 3, so Full spans rows 0-8, Ascender 0-5,
        // Descender 3-8 and any other state 3-5. With 10 rows, third is still 3 and the middle
        // band becomes rows 3-6.
        var third = heightModules / 3;
        // 2n-1 columns: bars sit on even columns with one empty column between them and none after
        // the last, so 4 bars give 7 columns.
        var grid = new bool[(bars.Count * 2) - 1, heightModules];
        for (var i = 0; i < bars.Count; i++)
        {
            var (top, bottom) = bars[i] switch
            {
                PostalBarState.Full => (0, heightModules - 1),
                PostalBarState.Ascender => (0, heightModules - third - 1),
                PostalBarState.Descender => (third, heightModules - 1),
                _ => (third, heightModules - third - 1),
            };
            var x = i * 2;
            for (var y = top; y <= bottom; y++)
            {
                grid[x, y] = true;
            }
        }

        return new BarcodeSymbol(grid, quietZoneModules: 2);
    }

    /// <summary>
    /// Throws ArgumentOutOfRangeException for any coordinate outside the grid rather than returning
    /// false.
    /// </summary>
    public bool IsDark(int x, int y)
    {
        if (x < 0 || x >= Width)
        {
            throw new ArgumentOutOfRangeException(nameof(x), x, $"X must be within [0;{Width - 1}).");
        }
        if (y < 0 || y >= Height)
        {
            throw new ArgumentOutOfRangeException(nameof(y), y, $"Y must be within [0;{Height - 1}).");
        }

        return modules[x, y];
    }
}

/*
 * Holds a finished barcode as a grid of dark and light modules indexed [column, row], together
 * with a quiet-zone width measured in modules. It offers one factory per family of symbols that
 * turns encoder output into that grid. The QR, PDF417, linear and postal factories read their
 * input through typed members. The DataMatrix, Aztec, stacked DataBar, rMQR and Micro QR factories
 * treat the first index of the bool array they receive as the row, and transpose it. Each factory
 * fixes the quiet zone for its family, except FromModules, which takes the value from the caller;
 * the grid is never written after construction.
 */
using System.Linq;

namespace AlnoTo.Barcode;

/// <summary>Darstellbares Barcode-Ergebnis.</summary>
public sealed class BarcodeSymbol
{

    /// <summary>
    /// The first index is the column (Width) and the second is the row (Height); bars are filled
    /// from row 0 downward, so row 0 is the top edge.
    /// </summary>
    private readonly bool[,] _modules;

    /// <summary>Inhalt für <see cref="Width"/>.</summary>
    public int Width => _modules.GetLength(0);

    /// <summary>Inhalt für <see cref="Height"/>.</summary>
    public int Height => _modules.GetLength(1);

    /// <summary>Inhalt für <see cref="QuietZoneModules"/>.</summary>
    public int QuietZoneModules { get; }

    /// <summary>
    /// Stores the array without copying it; the factories pass arrays they have just built, and
    /// FromModules clones the caller's array first.
    /// </summary>
    private BarcodeSymbol(bool[,] modules, int quietZoneModules)
    {
        _modules = modules;
        QuietZoneModules = quietZoneModules;
    }

    /// <summary>Umwandelt ein.</summary>
    public static BarcodeSymbol FromQr(QrModuleMatrix matrix)
    {
        ArgumentNullException.ThrowIfNull(matrix);
        // QR symbols are square, so one Size gives both dimensions; IsDark(x, y) already uses
        // column-then-row order, so no transposition is needed.
        var modules = new bool[matrix.Size, matrix.Size];
        for (int x = 0; x < matrix.Size; x++)
        {
            for (int y = 0; y < matrix.Size; y++)
            {
                modules[x, y] = matrix.IsDark(x, y);
            }
        }
        return new BarcodeSymbol(modules, quietZoneModules: 4);
    }

    /// <summary>Umwandelt ein.</summary>
    public static BarcodeSymbol FromPdf417(Pdf417Symbol symbol, int rowHeightModules = 3)
    {
        ArgumentNullException.ThrowIfNull(symbol);
        // The rule is checked before any array is built, so an invalid height allocates nothing.
        if (rowHeightModules < 3)
        {
            throw new ArgumentOutOfRangeException(nameof(rowHeightModules), rowHeightModules,
                "ISO/IEC 15438 verlangt mindestens das Dreifache der Modulbreite als Zeilenhoehe; " +
                "darunter trifft der Scanstrahl die Zeile nicht zuverlaessig.");
        }

        // ToModules yields one cell per [column, symbol row]; each dark cell becomes a vertical
        // run of rowHeightModules grid rows. For example, with 10 rows and height 3 the grid is 30
        // rows high, and symbol row 2 fills rows 6 to 8.
        bool[,] zeilen = symbol.ToModules();
        int width = symbol.WidthInModules;
        var modules = new bool[width, symbol.Rows * rowHeightModules];
        for (int x = 0; x < width; x++)
        {
            for (int zeile = 0; zeile < symbol.Rows; zeile++)
            {
                if (!zeilen[x, zeile])
                {
                    continue;
                }
                // Jede Zeile ist ein ueber ihre Hoehe gestreckter Balcken.
                for (int y = 0; y < rowHeightModules; y++)
                {
                    modules[x, zeile * rowHeightModules + y] = true;
                }
            }
        }
        return new BarcodeSymbol(modules, quietZoneModules: 2);
    }

    /// <summary>Erzeugt ein.</summary>
    public static BarcodeSymbol FromModules(bool[,] modules, int quietZoneModules)
    {
        ArgumentNullException.ThrowIfNull(modules);
        // A quiet zone of zero is allowed here; only negative values throw.
        ArgumentOutOfRangeException.ThrowIfNegative(quietZoneModules);
        // Both dimensions must be non-zero, since Width and Height come directly from the array.
        if (modules.GetLength(0) == 0 || modules.GetLength(1) == 0)
        {
            throw new ArgumentException("Das Modulraster ist leer; ein Symbol braucht mindestens ein Modul.", nameof(modules));
        }

        // Das Symbol übernimmt die Matrix nicht selbst, sondern eine Kopie: so verändert der Aufrufer
        // das Ergebnis nachträglich nicht.
        return new BarcodeSymbol((bool[,])modules.Clone(), quietZoneModules);
    }

    /// <summary>Umwandelt ein.</summary>
    public static BarcodeSymbol FromDataMatrix(bool[,] symbol)
    {
        ArgumentNullException.ThrowIfNull(symbol);
        // The input's first dimension becomes the output's row count and its second the output
        // width; a 10 by 24 input gives a grid 24 columns wide and 10 rows high.
        int source = symbol.GetLength(0);
        int target = symbol.GetLength(1);
        var modules = new bool[target, source];
        for (int x = 0; x < source; x++)
        {
            for (int y = 0; y < target; y++)
            {
                modules[y, x] = symbol[x, y];
            }
        }
        // ISO/IEC 16022 verlangt mindestens eine Modulbreite der Randzone, die einem Scanner
        // zur Orientierung dient.
        return new BarcodeSymbol(modules, quietZoneModules: 1);
    }

    /// <summary>Umwandelt ein.</summary>
    public static BarcodeSymbol FromAztec(bool[,] symbol)
    {
        ArgumentNullException.ThrowIfNull(symbol);
        // Same row-to-column transposition as FromDataMatrix; the only difference is the quiet
        // zone.
        int source = symbol.GetLength(0);
        int target = symbol.GetLength(1);
        var modules = new bool[target, source];
        for (int x = 0; x < source; x++)
        {
            for (int y = 0; y < target; y++)
            {
                modules[y, x] = symbol[x, y];
            }
        }

        // Der Aztec-Code ist selbst die Orientierung; ISO/IEC 24778 hängt keine Ruhezone an.
        return new BarcodeSymbol(modules, quietZoneModules: 0);
    }

    /// <summary>Inhalt für FromGs1DataBarStacked.</summary>
    public static BarcodeSymbol FromGs1DataBarStacked(bool[,] symbol)
    {
        ArgumentNullException.ThrowIfNull(symbol);
        // Same transposition as FromDataMatrix, with a quiet zone of one module.
        int source = symbol.GetLength(0);
        int target = symbol.GetLength(1);
        var modules = new bool[target, source];
        for (int x = 0; x < source; x++)
        {
            for (int y = 0; y < target; y++)
            {
                modules[y, x] = symbol[x, y];
            }
        }
        return new BarcodeSymbol(modules, quietZoneModules: 1);
    }

    /// <summary>Inhalt für FromGs1DataBarStackedOmnidirectional.</summary>
    public static BarcodeSymbol FromGs1DataBarStackedOmnidirectional(bool[,] symbol)
    {
        ArgumentNullException.ThrowIfNull(symbol);
        // Same transposition as FromDataMatrix.
        int source = symbol.GetLength(0);
        int target = symbol.GetLength(1);
        var modules = new bool[target, source];
        for (int x = 0; x < source; x++)
        {
            for (int y = 0; y < target; y++)
            {
                modules[y, x] = symbol[x, y];
            }
        }
        // ISO/IEC 24724 verlangt je eine Ruhezone links und rechts des Stapels.
        return new BarcodeSymbol(modules, quietZoneModules: 1);
    }

    /// <summary>Inhalt für FromRmqr.</summary>
    public static BarcodeSymbol FromRmqr(bool[,] symbol)
    {
        ArgumentNullException.ThrowIfNull(symbol);
        // Same transposition as FromDataMatrix, with a quiet zone of two modules.
        int source = symbol.GetLength(0);
        int target = symbol.GetLength(1);
        var modules = new bool[target, source];
        for (int x = 0; x < source; x++)
        {
            for (int y = 0; y < target; y++)
            {
                modules[y, x] = symbol[x, y];
            }
        }
        return new BarcodeSymbol(modules, quietZoneModules: 2);
    }

    /// <summary>Inhalt für FromMicroQr.</summary>
    public static BarcodeSymbol FromMicroQr(bool[,] symbol)
    {
        ArgumentNullException.ThrowIfNull(symbol);
        // Same transposition as FromDataMatrix; the quiet zone of two modules matches FromRmqr.
        int source = symbol.GetLength(0);
        int target = symbol.GetLength(1);
        var modules = new bool[target, source];
        for (int x = 0; x < source; x++)
        {
            for (int y = 0; y < target; y++)
            {
                modules[y, x] = symbol[x, y];
            }
        }
        return new BarcodeSymbol(modules, quietZoneModules: 2);
    }

    /// <summary>Umwandelt ein.</summary>
    public static BarcodeSymbol FromLinear(LinearBarcodeSymbol symbol, int barHeightModules, int guardExtensionModules = 5)
    {
        ArgumentNullException.ThrowIfNull(symbol);
        // The bar height must be at least 1, while the guard extension may be 0, which gives guard
        // bars no extra length.
        ArgumentOutOfRangeException.ThrowIfNegativeOrZero(barHeightModules);
        ArgumentOutOfRangeException.ThrowIfNegative(guardExtensionModules);

        // The extension is added only if at least one bar is flagged, so a symbol without guard
        // bars keeps exactly barHeightModules rows, even with the default of 5.
        bool hasGuardBar = symbol.ExtendedBars.Any(extended => extended);
        int extension = hasGuardBar ? guardExtensionModules : 0;
        int height = barHeightModules + extension;
        int width = symbol.WidthInModules;
        var modules = new bool[width, height];

        for (int x = 0; x < width; x++)
        {
            // A light module leaves its whole column empty. The loop indexes Modules and
            // ExtendedBars up to WidthInModules, so both must be at least that long.
            if (!symbol.Modules[x])
            {
                continue;
            }
            // Ein Wächter überragt den Code; er beginnt aber an derselben Oberkante.
            int barTop = symbol.ExtendedBars[x] ? height : barHeightModules;
            for (int y = 0; y < barTop; y++)
            {
                modules[x, y] = true;
            }
        }

        // The grid carries a single quiet-zone value, so the wider side is used for both; a left
        // zone of 11 and a right zone of 7 give 11.
        int quiet = Math.Max(symbol.QuietZoneLeftModules, symbol.QuietZoneRightModules);
        return new BarcodeSymbol(modules, quiet);
    }

    /// <summary>Umwandelt ein.</summary>
    public static BarcodeSymbol FromPostal(IReadOnlyList<PostalBarState> bars, int heightModules = 9)
    {
        ArgumentNullException.ThrowIfNull(bars);
        // An empty list would produce a grid of −1 columns, so it is rejected; the minimum height
        // of 3 below makes third at least 1.
        if (bars.Count == 0)
        {
            throw new ArgumentException("Ein postaler Code braucht mindestens einen Balken.", nameof(bars));
        }
        ArgumentOutOfRangeException.ThrowIfLessThan(heightModules, 3);

        // Integer division sets the band limits. With height 9, third is 3: Full covers rows 0–8,
        // Ascender 0–5, Descender 3–8, and any other state the centre rows 3–5.
        int third = heightModules / 3;
        // Each bar is one module wide with a one-module gap after it, except after the last bar,
        // so n bars need 2n−1 columns; 4 bars give 7 columns.
        var modules = new bool[bars.Count * 2 - 1, heightModules];
        for (int i = 0; i < bars.Count; i++)
        {
            (int Top, int Bottom) span = bars[i] switch
            {
                PostalBarState.Full => (0, heightModules - 1),
                PostalBarState.Ascender => (0, heightModules - third - 1),
                PostalBarState.Descender => (third, heightModules - 1),
                _ => (third, heightModules - third - 1),
            };
            // Bars sit on even columns, and the odd columns stay light as gaps.
            int column = i * 2;
            for (int y = span.Top; y <= span.Bottom; y++)
            {
                modules[column, y] = true;
            }
        }

        // Die Zustellcodes haben keine ausgewiesene Ruhezone; zwei Module trennen sie vom Text.
        return new BarcodeSymbol(modules, quietZoneModules: 2);
    }

    /// <summary>Inhalt für IsDark.</summary>
    public bool IsDark(int x, int y)
        => x >= 0 && x < Width ? y >= 0 && y < Height ? _modules[x, y]
            : throw new ArgumentOutOfRangeException(nameof(y), y, $"Die Zeile muss zwischen 0 und {Height - 1} liegen.")
            : throw new ArgumentOutOfRangeException(nameof(x), x, $"Die Spalte muss zwischen 0 und {Width - 1} liegen.");
}

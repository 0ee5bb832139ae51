using System;
using System.Collections.Generic;
using System.Linq;

namespace AlnoTo.Layout.Pdf.Prepress;

/// <summary>
/// Ebenen-Stellplan tafelbogenweiser Schnittbogen-Ausschießung. Jeder Schnittbogen hat zwei
/// Ebenen (Vorder- und Rückseite), jede Ebene ist ein Raster aus <c>Columns × Rows</c>
/// Schnittbogenkanten-Stellplätzen. <c>N</c> Quellseiten belegen <c>N</c> Stellplätze über die
/// zwei Ebenen des Bogens, genau einmal je Stellplatz — derart, dass sich nach Trennung und
/// Falzung die Seiten 1 bis N in Leserichtung ergeben.
/// </summary>
public sealed class ImpositionSheet
{
    /// <summary>
    /// Indexed by source page minus one. Every page from 1 to PageCount fills exactly one entry,
    /// and SlotFor relies on that.
    /// </summary>
    private readonly IReadOnlyList<ImpositionSlot> slots;

    private ImpositionSheet(int pageCount, int columns, int rows, IReadOnlyList<ImpositionSlot> slots)
    {
        this.PageCount = pageCount;
        this.Columns = columns;
        this.Rows = rows;
        this.slots = slots;
    }

    /// <summary>Zahl der Quellseiten, die der Schnittbogen trägt (Vorder- plus Rückseite).</summary>
    public int PageCount { get; }

    /// <summary>Stellplätze je Ebene in Längsrichtung der Papierbahn.</summary>
    public int Columns { get; }

    /// <summary>Stellplätze je Ebene in Querrichtung der Papierbahn.</summary>
    public int Rows { get; }

    /// <summary>Alle <see cref="PageCount"/> Stellplätze des Bogens, nach Quellseitennummer aufsteigend.</summary>
    public IReadOnlyList<ImpositionSlot> Slots => this.slots;

    /// <summary>Die Stellplätze der Vorder- oder Rückseite des Schnittbogens.</summary>
    public IReadOnlyList<ImpositionSlot> SlotsOn(SheetSide side) =>
        [.. this.slots.Where(slot => slot.Side == side)];

    /// <summary>
    /// Der Stellplatz der angegebenen Quellseite innerhalb des Schnittbogens.
    /// </summary>
    /// <param name="sourcePage">1-basierte Quellseitennummer, <c>1 … PageCount</c>.</param>
    public ImpositionSlot SlotFor(int sourcePage)
    {
        if (sourcePage < 1 || sourcePage > this.PageCount)
        {
            throw new ArgumentOutOfRangeException(
                nameof(sourcePage),
                sourcePage,
                $"Quellseite muss zwischen 1 und {this.PageCount} liegen.");
        }

        // Direct indexing works because Resolve stores page p at position p − 1.
        return this.slots[sourcePage - 1];
    }

    /// <summary>
    /// Erstellt den Ebenen-Stellplan für einen Schnittbogen mit <paramref name="pageCount"/>
    /// Quellseiten. Unterstützt werden die Bogenformen 4, 8, 16 und 32 Seiten.
    /// </summary>
    public static ImpositionSheet ForSignature(int pageCount)
    {
        if (pageCount is not (4 or 8 or 16 or 32))
        {
            throw new ArgumentOutOfRangeException(
                nameof(pageCount),
                pageCount,
                "Als Schnittbogenform wird 4, 8, 16 oder 32 Seiten unterstützt.");
        }

        // pageCount / 2 is the number of slots per side, so log2 is the fold count: 4→1, 8→2,
        // 16→3, 32→4. Rounding keeps the int cast from truncating a result just below a whole
        // number.
        int log2 = (int)Math.Round(Math.Log2(pageCount / 2));

        // Fläche verdoppeln je Tafelweise, abwechselnd längs und quer zur Papierbahn —
        // bei ungeradem `log2` erhält die Längsrichtung die zusätzliche Tafelweise.
        int colTafelweiser = (log2 + 1) / 2;
        int rowTafelweiser = log2 / 2;

        // Gives 2×1, 2×2, 4×2 and 4×4 grids for 4, 8, 16 and 32 pages, so columns × rows always
        // equals pageCount / 2.
        int columns = 1 << colTafelweiser;
        int rows = 1 << rowTafelweiser;

        IReadOnlyList<ImpositionSlot> slots =
            Resolve(Tile(columns, rows), columns, rows);
        return new ImpositionSheet(pageCount, columns, rows, slots);
    }

    /// <summary>
    /// Folds the whole grid onto cell (0,0) and returns that stack. It holds one entry per grid
    /// position, each with the parity of horizontal and vertical flips it picked up.
    /// </summary>
    private static List<Cell> Tile(int columns, int rows)
    {
        Dictionary<(int Column, int Row), List<Cell>> cells = new();

        for (int row = 0; row < rows; row++)
        {
            for (int column = 0; column < columns; column++)
            {
                cells[(column, row)] = new List<Cell> { new Cell(column, row, false, false) };
            }
        }

        int width = columns;
        int height = rows;

        // Alternates a fold across the columns with one across the rows, so a 4×4 grid folds
        // columns, rows, columns, rows. The row check already sees the width halved in the same
        // pass.
        while (width > 1 || height > 1)
        {
            if (width > 1)
            {
                width = MirrorRight(cells, width, height);
            }

            if (height > 1)
            {
                height = MirrorBottom(cells, width, height);
            }
        }

        // Cells beyond a fold line keep stale lists but are never read again, because width and
        // height only shrink.
        return cells[(0, 0)];
    }

    private static int MirrorRight(
        Dictionary<(int Column, int Row), List<Cell>> cells, int width, int height)
    {
        int half = width / 2;

        for (int row = 0; row < height; row++)
        {
            for (int column = 0; column < half; column++)
            {
                List<Cell> right = cells[(width - 1 - column, row)];
                List<Cell> left = cells[(column, row)];

                // Walking the folded half backwards reverses its stack, as turning it over onto
                // the other half does. Each fold toggles the flag, so only its parity matters.
                for (int index = right.Count - 1; index >= 0; index--)
                {
                    Cell cell = right[index];
                    left.Add(cell with { MirrorH = !cell.MirrorH });
                }
            }
        }

        return half;
    }

    private static int MirrorBottom(
        Dictionary<(int Column, int Row), List<Cell>> cells, int width, int height)
    {
        int half = height / 2;

        for (int row = 0; row < half; row++)
        {
            for (int column = 0; column < width; column++)
            {
                List<Cell> bottom = cells[(column, height - 1 - row)];
                List<Cell> top = cells[(column, row)];

                for (int index = bottom.Count - 1; index >= 0; index--)
                {
                    Cell cell = bottom[index];
                    top.Add(cell with { MirrorV = !cell.MirrorV });
                }
            }
        }

        return half;
    }

    private static IReadOnlyList<ImpositionSlot> Resolve(List<Cell> placements, int columns, int rows)
    {
        // Each of the pageCount / 2 stacked cells yields two slots, so every entry is written
        // exactly once.
        ImpositionSlot[] resolved = new ImpositionSlot[placements.Count * 2];

        for (int index = 0; index < placements.Count; index++)
        {
            Cell cell = placements[index];
            int frontPage = (2 * index) + 1;
            int backPage = (2 * index) + 2;

            // Stack position i carries pages 2i+1 and 2i+2. With equal flags the odd page goes on
            // the front, otherwise the even page does. For 4 pages the stack is (0,0) unflipped,
            // then (1,0) with MirrorH. That gives pages 1 front and 2 back at column 0, and pages
            // 4 front and 3 back at column 1, none mirrored.
            bool reverseFront = cell.MirrorH == cell.MirrorV;
            bool invertColumn = reverseFront ? cell.MirrorH : cell.MirrorV;

            int frontColumn = reverseFront ? frontPage : backPage;
            int backColumn = reverseFront ? backPage : frontPage;

            PutSlot(resolved, frontColumn, SheetSide.Front, cell.Column, cell.Row, invertColumn);
            PutSlot(resolved, backColumn, SheetSide.Back, cell.Column, cell.Row, invertColumn);
        }

        return [.. resolved.Select(slot => slot)];
    }

    private static void PutSlot(
        ImpositionSlot[] slots,
        int sourcePage,
        SheetSide side,
        int column,
        int row,
        bool mirror) =>
        slots[sourcePage - 1] = new ImpositionSlot(sourcePage, side, column, row, mirror);

    private sealed record Cell(int Column, int Row, bool MirrorH, bool MirrorV);
}

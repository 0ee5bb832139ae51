/*
 * Scores one laid-out DotCode matrix, where cells equal to 1 are dots, so that LayOut can keep the
 * mask with the highest score. The score starts from the lowest edge count over the top row,
 * bottom row, left column and right column. From that it subtracts the square of the number of
 * empty or isolated dot positions, and a penalty for runs of clear interior columns or rows. A
 * matrix with no dot along some edge scores -99999. The local functions A and P index the plain
 * and padded grids.
 */
namespace AlnoTo.Barcode;

public static partial class DotCode
{
    private static int EvalSymbol(int[] sym, int rows, int columns)
    {
        var low = 9999999;

        // Count minimum number of bounding box rows/columns containing from first to last marks for each cross-section
        foreach (var (crossset, offset) in new[] { (true, 0), (true, 1), (false, 0), (false, 1) })
        {
            var located = 0;
            var first = -1;
            var last = -1;
            var totalj = crossset ? columns : rows;
            var totali = crossset ? rows : columns;
            for (var j = 0; j < totalj; j++)
            {
                var x = crossset ? j : ((columns - 1) * offset);
                var y = crossset ? ((rows - 1) * offset) : j;
                if (sym[A(x, y)] == 1)
                {
                    if (first == -1)
                    {
                        first = j;
                    }

                    last = j;
                    located++;
                }
            }

            // Marks at positions 2 and 7, with 3 marks in all, give (3 + 7 - 2) times the
            // perpendicular size. An edge with no marks keeps first and last at -1 and so counts
            // 0.
            var scn = (located + last - first) * totali;
            if (scn < low)
            {
                low = scn;
            }
        }

        var c = 0;

        // if odd no. rows or <= 12 rows, count unused clear columns
        if (rows % 2 == 1 || rows <= 12)
        {
            var cc = 0;
            var t = 0;
            for (var j = 1; j <= columns - 2; j++)
            {
                if (ClearCol(j))
                {
                    cc++;
                    // A run of k adjacent clear lines costs rows to the power k, added once the
                    // run ends. With 11 rows, two clear columns side by side add 121.
                    t = cc == 1 ? rows : t * rows;
                }
                else
                {
                    cc = 0;
                    c += t;
                    t = 0;
                }
            }

            c += t;
        }

        // if even no. rows or <= 12 columns, count unused clear rows
        if (rows % 2 == 0 || columns <= 12)
        {
            var rc = 0;
            var t = 0;
            for (var j = 1; j <= rows - 2; j++)
            {
                if (ClearRow(j))
                {
                    rc++;
                    t = rc == 1 ? columns : t * columns;
                }
                else
                {
                    rc = 0;
                    c += t;
                    t = 0;
                }
            }

            c += t;
        }

        // A two-cell border of zeros on every side keeps the neighbour reads at distance 1 and 2
        // below inside the array without bounds tests.
        var pdots = columns + 4;
        var prows = rows + 4;
        var pad = new int[pdots * prows];
        for (var y = 0; y < rows; y++)
        {
            for (var x = 0; x < columns; x++)
            {
                pad[((y + 2) * pdots) + (x + 2)] = sym[A(x, y)] == 1 ? 1 : 0;
            }
        }

        var ud = 0;
        for (var y = 2; y <= prows - 3; y++)
        {
            // Visits only cells whose x + y is even. The border shift of 2 is even, so these are
            // the same dot positions as in the unpadded grid.
            for (var x = (y & 1) == 1 ? 3 : 2; x <= pdots - 3; x += 2)
            {
                if (
                    pad[P(x - 1, y - 1)] != 1 && pad[P(x + 1, y - 1)] != 1 &&
                    pad[P(x - 1, y + 1)] != 1 && pad[P(x + 1, y + 1)] != 1
                )
                {
                    if (pad[P(x, y)] == 0)
                    {
                        ud++;
                    }
                    else
                    {
                        if (
                            pad[P(x - 2, y)] != 1 && pad[P(x, y - 2)] != 1 && pad[P(x + 2, y)] != 1 && pad[P(x, y + 2)] != 1
                        )
                        {
                            ud++;
                        }
                    }
                }
            }
        }

        // low is 0 only when some edge has no dot, because a single mark already gives that edge a
        // count of at least its perpendicular size.
        if (low != 0)
        {
            return low - (ud * ud) - c;
        }

        return -99999;

        int A(int x, int y)
        {
            return (y * columns) + x;
        }

        int P(int x, int y)
        {
            return (y * pdots) + x;
        }

        bool ClearCol(int x)
        {
            for (var r = (x & 1) == 1 ? 1 : 0; r <= rows - 1; r += 2)
            {
                if (sym[A(x, r)] == 1)
                {
                    return false;
                }
            }

            return true;
        }

        bool ClearRow(int y)
        {
            for (var c1 = (y & 1) == 1 ? 1 : 0; c1 <= columns - 1; c1 += 2)
            {
                if (sym[A(c1, y)] == 1)
                {
                    return false;
                }
            }

            return true;
        }
    }
}

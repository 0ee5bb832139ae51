using AlnoTo.Layout;

namespace AlnoTo.Layout.Pdf.Prepress;

/// <summary>Eine Seite eines Druckbogens — Spalte und Reihe zählen ab der linken unteren Ecke.</summary>
public sealed record ImpositionSlot(
    int SourcePage,
    SheetSide Side,
    int Column,
    int Row,
    bool Rotated180);

/// <summary>Ein Druckbogen: die Anordnung der Seiten eines Falzbogens als Matrix von Plätzen.</summary>
public sealed class ImpositionSheet
{
    /// <summary>
    /// Only ForSignature constructs this, so Slots always covers every page.
    /// </summary>
    private ImpositionSheet(int pageCount, int columns, int rows, IReadOnlyList<ImpositionSlot> slots)
    {
        PageCount = pageCount;
        Columns = columns;
        Rows = rows;
        Slots = slots;
    }

    /// <summary>Die Quellseitenzahl (4, 8, 16 oder 32).</summary>
    public int PageCount { get; }

    /// <summary>Die Matrixspalten.</summary>
    public int Columns { get; }

    /// <summary>Die Matrixreihen.</summary>
    public int Rows { get; }

    /// <summary>Die belegten Plätze, nach Quellseite geordnet.</summary>
    public IReadOnlyList<ImpositionSlot> Slots { get; }

    /// <summary>Die Plätze einer Bogenseite, nach Quellseite geordnet.</summary>
    public IReadOnlyList<ImpositionSlot> SlotsOn(SheetSide side) =>
        [.. Slots.Where(s => s.Side == side)];

    /// <summary>Der Platz einer Quellseite (1 bis <see cref="PageCount"/>).</summary>
    public ImpositionSlot SlotFor(int sourcePage)
    {
        if (sourcePage < 1 || sourcePage > PageCount)
        {
            throw new ArgumentOutOfRangeException(
                nameof(sourcePage), sourcePage, $"Die Quellseite muss zwischen 1 und {PageCount} liegen.");
        }
        // Slots is ordered by source page, so the 1-based page maps directly to its index.
        return Slots[sourcePage - 1];
    }

    /// <summary>Der Druckbogen eines Falzbogens zu 4, 8, 16 oder 32 Seiten.</summary>
    public static ImpositionSheet ForSignature(int pageCount)
    {
        bool supported = pageCount switch { 4 or 8 or 16 or 32 => true, _ => false };
        if (!supported)
        {
            throw new ArgumentOutOfRangeException(
                nameof(pageCount), pageCount, "Unterstuetzt sind Falzbogen zu 4, 8, 16 oder 32 Seiten.");
        }

        // The exponent is log2(pageCount / 2), rounded to absorb floating-point error. It gives
        // 4→1, 8→2, 16→3, 32→4, so the grid is 2×1, 2×2, 4×2 or 4×4. Columns × rows × 2 sides
        // always equals pageCount.
        int exponent = (int)Math.Round(Math.Log2(pageCount / 2.0));
        int columns = 1 << ((exponent + 1) / 2);
        int rows = 1 << (exponent / 2);
        return new(pageCount, columns, rows, AssignPages(SimulateFolding(columns, rows), columns, rows));
    }

    // Abwechselnd wird die rechte bzw. die obere Hälfte über die Falzkante nach links bzw.
    // darunter geklappt, bis alle Blätter auf dem Platz links unten liegen.
    private static List<Leaf> SimulateFolding(int w, int h)
    {
        Dictionary<(int C, int R), List<Leaf>> cells = [];
        for (int r = 0; r < h; r++)
        {
            for (int c = 0; c < w; c++)
            {
                cells[(c, r)] = [new Leaf(c, r, false, false)];
            }
        }

        int curW = w;
        int curH = h;
        // Folds alternate, X before Y. For 4×2 the sequence is X (4→2), Y (2→1), X (2→1). Changing
        // this order changes the stacking and every page number.
        while (curW > 1 || curH > 1)
        {
            if (curW > 1)
            {
                curW = FoldX(cells, curW, curH);
            }
            if (curH > 1)
            {
                curH = FoldY(cells, curW, curH);
            }
        }
        // After the last fold, this cell holds all w·h leaves from bottom to top.
        return cells[(0, 0)];
    }

    private static int FoldX(Dictionary<(int C, int R), List<Leaf>> cells, int curW, int curH)
    {
        int half = curW / 2;
        for (int r = 0; r < curH; r++)
        {
            for (int c = 0; c < half; c++)
            {
                List<Leaf> top = cells[(curW - 1 - c, r)];
                List<Leaf> bottom = cells[(c, r)];
                // Die umgeklappte Hälfte ist das Abbild: Ihre Blätter liegen invertiert obenauf.
                for (int i = top.Count - 1; i >= 0; i--)
                {
                    Leaf leaf = top[i];
                    bottom.Add(leaf with { FlipX = !leaf.FlipX });
                }
            }
        }
        return half;
    }

    private static int FoldY(Dictionary<(int C, int R), List<Leaf>> cells, int curW, int curH)
    {
        int half = curH / 2;
        for (int r = 0; r < half; r++)
        {
            for (int c = 0; c < curW; c++)
            {
                // Rows count from the bottom, so the highest remaining row folds onto row r. Cells
                // beyond curW/curH stay in the dictionary but are never read again.
                List<Leaf> lower = cells[(c, curH - 1 - r)];
                List<Leaf> bottom = cells[(c, r)];
                for (int i = lower.Count - 1; i >= 0; i--)
                {
                    Leaf leaf = lower[i];
                    bottom.Add(leaf with { FlipY = !leaf.FlipY });
                }
            }
        }
        return half;
    }

    // Jedes Blatt trägt eine ungerade und die folgende gerade Seite, die eine auf der Vorder-,
    // die andere auf der Rückseite des Bogens.
    private static IReadOnlyList<ImpositionSlot> AssignPages(
        List<Leaf> bottomToTop, int w, int h)
    {
        // Each leaf yields two pages whose indices pair up over 1..2n, so every element is filled
        // exactly once. The s! below only satisfies nullability.
        ImpositionSlot[] slots = new ImpositionSlot[bottomToTop.Count * 2];
        for (int i = 0; i < bottomToTop.Count; i++)
        {
            Leaf leaf = bottomToTop[i];
            int odd = (2 * i) + 1;
            int even = (2 * i) + 2;
            // When both flips agree, the odd page goes to the front, and the leaf is rotated only
            // if it was flipped both ways. With one flip the odd page goes to the back, and a
            // vertical flip alone marks it rotated.
            bool sameFlips = leaf.FlipX == leaf.FlipY;
            bool rotated = sameFlips ? leaf.FlipX : leaf.FlipY;
            int front = sameFlips ? odd : even;
            int back = sameFlips ? even : odd;
            Place(slots, front, SheetSide.Front, leaf.Column, leaf.Row, rotated);
            Place(slots, back, SheetSide.Back, leaf.Column, leaf.Row, rotated);
        }
        return [.. slots.Select(s => s!)];
    }

    private static void Place(
        ImpositionSlot[] slots, int page, SheetSide side, int column, int row, bool rotated) =>
        slots[page - 1] = new(page, side, column, row, rotated);

    // Ein Blatt im Stapel: sein Ursprungsplatz und ob es waagrecht bzw. senkrecht umgeklappt liegt.
    private sealed record Leaf(int Column, int Row, bool FlipX, bool FlipY);
}

/*
 * Lays out child objects in a grid, then draws them and emits their links. Column widths come from
 * fixed and fraction tracks. Items fill rows from left to right and wrap when their span no longer
 * fits. Each row takes the height of its tallest item unless a row track sets it. Layout stores
 * every child's cell offset from the frame's top-left corner in arrangements. Draw and EmitLinks
 * read those offsets, so Layout must run before them. They also turn the offsets into y-up
 * positions and write them into each child's X and Y.
 */
namespace AlnoTo.Layout;

public sealed class GridFrame : LayoutObject
{
    /// <summary>
    /// Height offered to a child while measuring it; a measured height is capped at this value.
    /// </summary>
    private const double ChildMeasurePage = 1_000_000;

    private double columnGap;

    private double rowGap;

    private readonly List<GridTrack> columnTracks = new();

    private readonly List<GridTrack> rowTracks = new();

    private readonly List<LayoutObject> items = new();

    /// <summary>
    /// Runs parallel to items, one requested span per item at the same index. Spans wider than the
    /// column count are clamped only at layout time.
    /// </summary>
    private readonly List<int> columnSpans = new();

    /// <summary>
    /// Set by each layout to whether the grid fit the available size. While false, Draw and
    /// EmitLinks do nothing.
    /// </summary>
    private bool placed = true;

    // The frame size set from outside, kept apart from the size the last layout wrote.
    private Size ownFrameSize = new Size(0, 0);
    /// <summary>
    /// What LayoutCore last wrote into FrameSize. If FrameSize still equals it, ownFrameSize is
    /// kept, so a second layout does not treat the first layout's result as a fixed size.
    /// </summary>
    private Size laidOutFrameSize = new Size(0, 0);

    /// <summary>
    /// Per-child cell offsets from the frame's top-left corner, with y growing downward. Rebuilt on
    /// every layout.
    /// </summary>
    private readonly List<(LayoutObject Item, double X, double Y, double Width, double Height)> arrangements = new();

    public GridFrame(IEnumerable<GridTrack> columns)
    {
        ArgumentNullException.ThrowIfNull(columns, nameof(columns));
        columnTracks.AddRange(columns);
        // Without at least one column there would be no cell to place items in and no column
        // positions to compute.
        if (columnTracks.Count == 0)
        {
            throw new ArgumentException("Ein Gitterrahmen muss mindestens eine Spalte bekommen", nameof(columns));
        }

        Sizing = SizingMode.AutoSize;
    }

    public System.Collections.Generic.IReadOnlyList<GridTrack> Columns => columnTracks;

    public System.Collections.Generic.IReadOnlyList<GridTrack> Rows => rowTracks;

    /// <summary>
    /// Replaces all row tracks. An empty sequence makes row heights purely content-driven again.
    /// </summary>
    public GridFrame WithRows(IEnumerable<GridTrack> rows)
    {
        ArgumentNullException.ThrowIfNull(rows, nameof(rows));
        rowTracks.Clear();
        rowTracks.AddRange(rows);
        return this;
    }

    public System.Collections.Generic.IReadOnlyList<LayoutObject> Items => items;

    public override System.Collections.Generic.IEnumerable<LayoutObject> Children => items;

    public double ColumnGap
    {
        get => columnGap;
        set => columnGap = value;
    }

    public double RowGap
    {
        get => rowGap;
        set => rowGap = value;
    }

    public GridFrame Add(LayoutObject child)
    {
        ArgumentNullException.ThrowIfNull(child, nameof(child));
        if (ReferenceEquals(child, this))
        {
            throw new ArgumentException("Ein Gitterrahmen kann sich selbst nicht einlagern", nameof(child));
        }

        // Both checks keep items and columnSpans the same length and stop an object from appearing
        // in two cells.
        if (items.Contains(child))
        {
            throw new ArgumentException("Dieses Objekt ist bereits im Gitterrahmen", nameof(child));
        }

        items.Add(child);
        columnSpans.Add(1);
        return this;
    }

    public GridFrame Add(LayoutObject child, int columnSpan)
    {
        Add(child);
        // A span below 1 becomes 1.
        columnSpans[^1] = Math.Max(1, columnSpan);
        return this;
    }

    public override LayoutObject Clone()
    {
        // Cloned children are added through Add with their spans, which rebuilds columnSpans
        // alongside items.
        GridFrame copy = new(columnTracks) { ColumnGap = ColumnGap, RowGap = RowGap, placed = placed, ownFrameSize = ownFrameSize, laidOutFrameSize = laidOutFrameSize };
        copy.rowTracks.AddRange(rowTracks);
        for (int i = 0; i < items.Count; i++)
        {
            copy.Add(items[i].Clone(), columnSpans[i]);
        }

        CopyBaseTo(copy);
        return copy;
    }

    public override LayoutResult Layout(Size available)
    {
        // The guard from EnterLayoutRecursion is held for the whole LayoutCore call and released
        // by the using declaration.
        using var guard = EnterLayoutRecursion();
        return LayoutCore(available);
    }

    private LayoutResult LayoutCore(Size available)
    {
        // An explicit frame width wins. Otherwise the available width is used, and an infinite
        // width gives 0. The size Layout stores in FrameSize is not taken as the frame's own.
        if (FrameSize.Width != laidOutFrameSize.Width || FrameSize.Height != laidOutFrameSize.Height)
            ownFrameSize = FrameSize;
        // For example, with no own width and an available width of 300, the width is 300. With an
        // infinite width it is 0, so every fraction column gets 0.
        double width = ownFrameSize.Width > 0
            ? ownFrameSize.Width
            : (double.IsFinite(available.Width) ? Math.Max(0, available.Width) : 0);
        double[] cols = ResolveColumnWidths(width);
        double[] xs = new double[columnTracks.Count];
        // Left edges of the columns. For widths [100, 200] and a gap of 10 they are [0, 110].
        for (int i = 1; i < columnTracks.Count; i++)
        {
            xs[i] = xs[i - 1] + cols[i - 1] + ColumnGap;
        }

        int spanColumnCount = columnTracks.Count;
        int[] rowOf = new int[items.Count];
        int[] colOf = new int[items.Count];
        int[] spanOf = new int[items.Count];
        int rowCount = 0;
        int cursor = 0;
        // Placement example with 3 columns and spans [2, 2, 1]. Item 0 goes to row 0, column 0.
        // Item 1 does not fit in the one column left, so it wraps to row 1, column 0. Item 2 goes
        // to row 1, column 2, which fills the row. Column 2 of row 0 stays empty.
        for (int i = 0; i < items.Count; i++)
        {
            int span = Math.Clamp(columnSpans[i], 1, spanColumnCount);
            if (cursor + span > spanColumnCount)
            {
                rowCount++;
                cursor = 0;
            }

            rowOf[i] = rowCount;
            colOf[i] = cursor;
            spanOf[i] = span;
            cursor += span;
            if (cursor >= spanColumnCount)
            {
                rowCount++;
                cursor = 0;
            }
        }

        // rowCount can be one too high when the last row is full, so the row count comes from the
        // last item's row.
        int rows = items.Count == 0 ? 0 : rowOf[^1] + 1;
        // Row tracks beyond the content rows add empty rows whose heights come from those tracks.
        int layoutRows = rowTracks.Count > 0 ? Math.Max(rows, rowTracks.Count) : rows;
        double[] rowHeights = new double[layoutRows];
        double[] itemHeights = new double[items.Count];
        // Each item is measured at the width of its spanned cells. MeasureHeight also lays out the
        // child and sets its FrameSize.
        for (int i = 0; i < items.Count; i++)
        {
            double itemWidth = SpanWidth(colOf[i], spanOf[i], cols);
            double itemHeight = MeasureHeight(items[i], itemWidth);
            itemHeights[i] = itemHeight;
            rowHeights[rowOf[i]] = Math.Max(rowHeights[rowOf[i]], itemHeight);
        }

        if (rowTracks.Count > 0)
        {
            // Fraction rows share the frame's own height or the caller's.
            ApplyRowTracks(rowHeights, available.Height);
        }

        double[] ys = new double[layoutRows];
        for (int r = 1; r < layoutRows; r++)
        {
            ys[r] = ys[r - 1] + rowHeights[r - 1] + RowGap;
        }

        double contentHeight = 0;
        for (int r = 0; r < layoutRows; r++)
        {
            contentHeight += rowHeights[r];
        }

        // Gaps go only between rows, so a single row adds none.
        contentHeight += layoutRows > 1 ? RowGap * (layoutRows - 1) : 0;
        FrameSize = new Size(width, contentHeight);
        // Recorded so the next layout can tell whether FrameSize was changed from outside.
        laidOutFrameSize = FrameSize;
        arrangements.Clear();
        for (int i = 0; i < items.Count; i++)
        {
            // The stored height is the item's own height, not its row's height. ApplyAlignment
            // therefore aligns shorter items to the top of their row.
            arrangements.Add((items[i], xs[colOf[i]], ys[rowOf[i]], SpanWidth(colOf[i], spanOf[i], cols), itemHeights[i]));
        }

        // When the grid does not fit, the result has a zero size, the needed size, and this frame
        // as its third value.
        bool fits = width <= available.Width + FitTolerance && contentHeight <= available.Height + FitTolerance;
        placed = fits;
        Size needed = new Size(width, contentHeight);
        return fits
            ? new LayoutResult(needed, needed, null)
            : new LayoutResult(new Size(0, 0), needed, this);
    }

    /// <summary>
    /// Fixed tracks keep their value even when the width runs short. Fraction tracks share what is
    /// left after fixed widths and gaps, never less than 0. Example: available 500, tracks Fixed
    /// 100, Fraction 1 and Fraction 3, gap 10. The gaps take 20 and 380 is free, so the fractions
    /// get 95 and 285.
    /// </summary>
    private double[] ResolveColumnWidths(double available)
    {
        double[] result = new double[columnTracks.Count];
        double fixedWidth = 0.0;
        double fractionTotal = 0.0;
        foreach (GridTrack track in columnTracks)
        {
            if (track.IsFraction)
            {
                fractionTotal += track.Value;
            }
            else
            {
                fixedWidth += track.Value;
            }
        }

        double gaps = columnTracks.Count > 1 ? ColumnGap * (columnTracks.Count - 1) : 0.0;
        double freeWidth = Math.Max(0.0, available - fixedWidth - gaps);
        for (int i = 0; i < columnTracks.Count; i++)
        {
            GridTrack track = columnTracks[i];
            result[i] = track.IsFraction
                ? fractionTotal > 0 ? freeWidth * (track.Value / fractionTotal) : 0.0
                : track.Value;
        }

        return result;
    }

    private void ApplyRowTracks(double[] computed, double available)
    {
        // The frame's own finite height is used first, then the caller's. An infinite caller
        // height gives 0, and fraction rows then keep their content heights.
        double availableHeight = ownFrameSize.Height > 0 && double.IsFinite(ownFrameSize.Height)
            ? ownFrameSize.Height
            : (double.IsFinite(available) ? Math.Max(0, available) : 0);
        double fixedHeight = 0;
        double fractionTotal = 0;
        for (int i = 0; i < computed.Length; i++)
        {
            if (i < rowTracks.Count && rowTracks[i].IsFraction)
            {
                fractionTotal += rowTracks[i].Value;
                continue;
            }

            // Rows without a track count with their content height as fixed space.
            fixedHeight += i < rowTracks.Count ? rowTracks[i].Value : computed[i];
        }

        double totalGaps = computed.Length > 1 ? RowGap * (computed.Length - 1) : 0;
        double freeHeight = availableHeight > 0
            ? Math.Max(0, availableHeight - fixedHeight - totalGaps)
            : 0;
        // Example: available 400, tracks Fixed 50 and Fraction 1, a third untracked row of height
        // 30, gap 10. The fixed part is 80 and the gaps 20, so the fraction row gets 300. A fixed
        // track replaces the content height even when the content is taller.
        for (int i = 0; i < computed.Length; i++)
        {
            if (i >= rowTracks.Count)
            {
                continue;
            }

            if (rowTracks[i].IsFraction)
            {
                if (availableHeight > 0 && fractionTotal > 0)
                {
                    computed[i] = freeHeight * (rowTracks[i].Value / fractionTotal);
                }
            }
            else
            {
                computed[i] = rowTracks[i].Value;
            }
        }
    }

    private static double MeasureHeight(LayoutObject item, double width)
    {
        // An item with its own frame size is laid out at that size, and its height is used
        // whatever the cell width is.
        if (FlowLayout.HasOwnFrameSize(item))
        {
            item.Layout(item.FrameSize);
            return item.FrameSize.Height;
        }

        // Otherwise the item is laid out at the cell width and a page-tall height. An infinite
        // needed height counts as 0.
        Size needed = item.Layout(new Size(width, ChildMeasurePage)).NeededSize;
        double height = double.IsFinite(needed.Height)
            ? Math.Min(needed.Height, ChildMeasurePage)
            : 0;
        item.FrameSize = new Size(width, height);
        // The child is laid out a second time at its final cell size, so its state matches the
        // cell it is drawn in.
        item.Layout(new Size(width, height));
        return height;
    }

    /// <summary>
    /// Adds the spanned column widths and the gaps between them. Example: widths [100, 200, 150],
    /// gap 10, column 1 with span 2 gives 360. The bound on cols.Length stops the sum at the last
    /// column.
    /// </summary>
    private double SpanWidth(int col, int span, double[] cols)
    {
        double width = 0;
        for (int i = col; i < col + span && i < cols.Length; i++)
        {
            width += cols[i];
        }

        return width + (span - 1) * ColumnGap;
    }

    public override void Draw(IZeichenflaeche canvas, double originX, double originY)
    {
        ArgumentNullException.ThrowIfNull(canvas, nameof(canvas));
        if (!placed)
        {
            return;
        }

        double ox = originX + X;
        double oy = originY + Y;
        if (!double.IsFinite(ox) || !double.IsFinite(oy)
            || !double.IsFinite(FrameSize.Width) || !double.IsFinite(FrameSize.Height))
        {
            return;
        }

        foreach ((LayoutObject item, double x, double y, _, double height) in arrangements)
        {
            (double itemX, double itemY) = ApplyAlignment(ox, oy, x, y, height);
            item.X = itemX;
            item.Y = itemY;
            // Each child's X and Y are overwritten with absolute positions, so the child draws
            // with a zero origin.
            item.Draw(canvas, 0, 0);
        }
    }

    public override void EmitLinks(IZeichenflaeche canvas, ISprungziele ziele,
        int pageIndex, double originX, double originY, DrawCollectors? collectors = null)
    {
        if (!placed)
        {
            return;
        }

        // The frame's own links are emitted first, then each child's at the same positions Draw
        // uses.
        base.EmitLinks(canvas, ziele, pageIndex, originX, originY, collectors);
        double ox = originX + X;
        double oy = originY + Y;
        if (!double.IsFinite(ox) || !double.IsFinite(oy))
        {
            return;
        }

        foreach ((LayoutObject item, double x, double y, _, double height) in arrangements)
        {
            (double itemX, double itemY) = ApplyAlignment(ox, oy, x, y, height);
            item.X = itemX;
            item.Y = itemY;
            item.EmitLinks(canvas, ziele, pageIndex, 0, 0, collectors);
        }
    }

    /// <summary>
    /// Turns a top-down cell offset into a y-up position for the item's bottom-left corner.
    /// Example: frame height 200, offset y 50, item height 30 gives 120, so the item's top edge
    /// sits at 150.
    /// </summary>
    private (double X, double Y) ApplyAlignment(double originX, double originY,
        double x, double y, double height)
    {
        double top = originY + FrameSize.Height;
        return (originX + x, top - y - height);
    }

}

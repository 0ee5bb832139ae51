/*
 * Lays out children in a fixed number of equal-width columns, filling the columns in order and
 * balancing their heights. Layout measures each child, records a placement per child (column,
 * offset from the column top, height) and sets FrameSize. Draw reads those placements, so Layout
 * must run after the last Add and before Draw. Both passes overwrite the children's X and Y.
 */
using AlnoTo.Grafik;

namespace AlnoTo.Layout;

public sealed class ColumnsFrame : LayoutObject
{
    private readonly double _gap;
    private double _columnWidth;
    private readonly int _count;
    private readonly List<LayoutObject> _children = [];
    /// <summary>
    /// Holds one entry per child, filled by Layout and indexed in parallel with _children.
    /// </summary>
    private (int col, double y, double h)[] _childPlacements = [];

    public override void Draw(IZeichenflaeche canvas, double originX, double originY)
    {
        ArgumentNullException.ThrowIfNull(canvas);
        double left = originX + X;
        double pdfY = originY + Y;
        if (!double.IsFinite(left) || !double.IsFinite(pdfY) || FrameSize.Height <= 0)
            return;
        double top = pdfY + FrameSize.Height;
        for (int i = 0; i < this._children.Count; i++)
        {
            var (col, y, h) = this._childPlacements[i];
            // Offsets are measured downward from the frame top, so the y-up position is the top
            // minus the offset minus the height. Children receive absolute coordinates and are
            // therefore drawn at origin 0,0.
            this._children[i].X = left + col * (this._columnWidth + this._gap);
            this._children[i].Y = top - y - h;
            this._children[i].Draw(canvas, 0, 0);
        }
    }

    public ColumnsFrame(int count, double gap)
    {
        // The column count is at least 1 and the gap is never negative.
        this._count = Math.Max(1, count);
        this._gap = Math.Max(0, gap);
    }

    public int Count => this._count;
    public double Gap => this._gap;

    public override IEnumerable<LayoutObject> Children => this._children;

    public ColumnsFrame Add(LayoutObject child)
    {
        ArgumentNullException.ThrowIfNull(child);
        this._children.Add(child);
        return this;
    }

    public override LayoutObject Clone()
    {
        // Placements and column width are not copied, so the clone needs its own Layout before it
        // can be drawn.
        var clone = new ColumnsFrame(this.Count, this._gap) { X = X, Y = Y, FrameName = FrameName };
        foreach (var child in this._children)
            clone._children.Add(child.Clone());
        return clone;
    }

    public override LayoutResult Layout(Size available)
    {
        double availW = double.IsFinite(available.Width) ? Math.Max(0, available.Width) : 0;
        // Example: a width of 300 with 3 columns and a gap of 15 gives (300 − 30) / 3 = 90. A
        // non-finite width counts as 0, and the column width never drops below 1.
        this._columnWidth = Math.Max(1, (availW - ((this.Count - 1) * this._gap)) / this.Count);

        // Measure each child at columnWidth with infinite height
        var heights = new double[this._children.Count];
        for (int i = 0; i < this._children.Count; i++)
        {
            this._children[i].X = 0;
            this._children[i].Y = 0;
            // The first pass at infinite height yields the natural height. The second pass fixes
            // the child at that height.
            var res = this._children[i].Layout(new Size(this._columnWidth, double.PositiveInfinity));
            heights[i] = res.NeededSize.Height;
            // Re-layout with actual height so children expand to fill
            this._children[i].Layout(new Size(this._columnWidth, heights[i]));
        }

        // Compute total height and target per column
        double totalHeight = 0;
        foreach (var h in heights)
            totalHeight += h;
        double targetHeight = totalHeight / this.Count;

        // Assign items to columns in order, respecting height budget
        this._childPlacements = new (int col, double y, double h)[this._children.Count];
        var columnHeights = new double[this.Count];
        int currentCol = 0;
        double currentColH = 0;

        for (int i = 0; i < this._children.Count; i++)
        {
            // Move to next column if this one is full and there are more columns
            if (currentCol < this.Count - 1 && currentColH > 0 && (currentColH + heights[i] / 2) > targetHeight)
            {
                currentCol++;
                currentColH = 0;
            }

            this._childPlacements[i] = (currentCol, currentColH, heights[i]);
            currentColH += heights[i];
            columnHeights[currentCol] = currentColH;
        }

        double maxH = 0;
        foreach (var ch in columnHeights)
            if (ch > maxH) maxH = ch;

        // The width is the full available width, and the height is the tallest column.
        var size = new Size(availW, maxH);
        this.FrameSize = size;
        return new LayoutResult(size, size);
    }

}

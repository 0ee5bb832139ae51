/*
 * Keeps the geometry of a rectangle split into equal columns, plus two lists: objects in flow
 * order and objects pinned to one column. The constructor and SetBounds both derive the column
 * width and reject settings that leave it non-positive. ColumnX then places each column from that
 * width and the gutter. The IFlowContainer members forward to Add and AddFloating, so generic flow
 * code gets the same checks, and floating objects are refused there too.
 */
namespace AlnoTo.Layout;

/// <summary>A page-wide multi-column region: its width is split into
/// <see cref="ColumnCount"/> equal columns separated by <see cref="Gutter"/>.
/// Objects are added in flow order; <see cref="Spacing"/> separates consecutive
/// objects and <see cref="Fill"/> selects how the columns are filled.</summary>
public sealed class MultiColumnRegion : IFlowContainer
{
    /// <summary>
    /// Appended by Add in call order; nothing shown removes or reorders entries.
    /// </summary>
    private readonly List<LayoutObject> _objects = [];
    /// <summary>
    /// Each entry is (object, column index, page offset), checked by AddColumnFloat before it is
    /// stored.
    /// </summary>
    private readonly List<(LayoutObject, int, int)> _columnFloats = [];

    public MultiColumnRegion(PageSize pageSize, double x, double y, double width, double height,
        int columnCount, double gutter = 12d, ColumnFill fill = ColumnFill.Balance)
    {
        ArgumentOutOfRangeException.ThrowIfLessThan(columnCount, 1);
        ArgumentOutOfRangeException.ThrowIfNegative(gutter);
        // Example: width 500, 3 columns, gutter 12 gives (500 - 24) / 3 = 158.67 pt. ColumnX(2)
        // with X = 36 is then 36 + 2 * 170.67 = 377.33.
        double columnWidth = (width - (columnCount - 1) * gutter) / columnCount;
        // Written as a negated comparison so that a NaN result, for example from a NaN width, is
        // rejected as well.
        if (!(columnWidth > 0d))
            throw new ArgumentException(
                $"The resulting column width {columnWidth:0.##} pt is not positive (width {width:0.##} pt, {columnCount} columns, gutter {gutter:0.##} pt)."
                + " Reduce the column count or the gutter.", nameof(width));
        PageSize = pageSize;
        X = x;
        Y = y;
        Width = width;
        Height = height;
        ColumnCount = columnCount;
        Gutter = gutter;
        Fill = fill;
        ColumnWidth = columnWidth;
    }

    public PageSize PageSize { get; }

    public double X { get; private set; }

    public double Y { get; private set; }

    public double Width { get; private set; }

    public double Height { get; private set; }

    public int ColumnCount { get; }

    public double Gutter { get; }

    public ColumnFill Fill { get; }

    /// <summary>Width of a single column.</summary>
    public double ColumnWidth { get; private set; }

    /// <summary>Moves and resizes the region; the column width is recomputed.</summary>
    public void SetBounds(double x, double y, double width, double height)
    {
        if (!double.IsFinite(x))
            throw new ArgumentOutOfRangeException(nameof(x), x, "The value must be a finite number.");
        if (!double.IsFinite(y))
            throw new ArgumentOutOfRangeException(nameof(y), y, "The value must be a finite number.");
        if (!double.IsFinite(width))
            throw new ArgumentOutOfRangeException(nameof(width), width, "The width must be a finite number.");
        if (!double.IsFinite(height) || height <= 0d)
            throw new ArgumentOutOfRangeException(nameof(height), height, "The height must be a finite positive number.");
        // Uses the stored column count and gutter. Every check runs before the tuple assignment,
        // so a failing call leaves the old bounds and column width untouched.
        double columnWidth = (width - (ColumnCount - 1) * Gutter) / ColumnCount;
        if (!(columnWidth > 0d))
            throw new ArgumentException(
                $"The resulting column width {columnWidth:0.##} pt is not positive for the new bounds.", nameof(width));
        (X, Y, Width, Height, ColumnWidth) = (x, y, width, height, columnWidth);
    }

    /// <summary>Gap between consecutive objects.</summary>
    public double Spacing { get; set; }

    public int? InsertBeforePage { get; set; }

    public IReadOnlyList<LayoutObject> Objects => _objects;

    /// <summary>Left edge of the column with the given index.</summary>
    public double ColumnX(int columnIndex) => X + columnIndex * (ColumnWidth + Gutter);

    public MultiColumnRegion Add(LayoutObject obj)
    {
        ArgumentNullException.ThrowIfNull(obj);
        // An object with active text wrap and no anchor placement is rejected before it reaches
        // the list.
        if (obj.TextWrap.IsActive && obj.AnchorPlacement is null)
            throw new ArgumentException(
                "An object with active text wrap needs an anchor placement in a multi-column region.", nameof(obj));
        _objects.Add(obj);
        return this;
    }

    /// <summary>
    /// Throws on every call; pinning an object to a column goes through AddColumnFloat instead.
    /// </summary>
    public void AddFloating(LayoutObject obj, int pageOffset = 0) =>
        throw new NotSupportedException(
            "Floating objects are not supported in a multi-column region; use AddColumnFloat.");

    /// <summary>Objects pinned to a column: object, column index and page offset.</summary>
    public IReadOnlyList<(LayoutObject, int, int)> ColumnFloats => _columnFloats;

    public MultiColumnRegion AddColumnFloat(LayoutObject obj, int columnIndex, int pageOffset = 0)
    {
        ArgumentNullException.ThrowIfNull(obj);
        ArgumentOutOfRangeException.ThrowIfNegative(columnIndex);
        // Together with the check above, this limits the index to 0 through ColumnCount - 1.
        ArgumentOutOfRangeException.ThrowIfGreaterThanOrEqual(columnIndex, ColumnCount);
        ArgumentOutOfRangeException.ThrowIfNegative(pageOffset);
        _columnFloats.Add((obj, columnIndex, pageOffset));
        return this;
    }

    /// <summary>
    /// The returned region is discarded; only the checks and the append in Add matter here.
    /// </summary>
    void IFlowContainer.AddObject(LayoutObject obj) => Add(obj);

    /// <summary>
    /// Reaches AddFloating, so this interface call always throws NotSupportedException.
    /// </summary>
    void IFlowContainer.AddFloatingObject(LayoutObject obj, int pageOffset) => AddFloating(obj, pageOffset);
}

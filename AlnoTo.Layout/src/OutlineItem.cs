/*
 * Models two pieces of page-layout data: a tree of bookmark entries and a four-sided bleed
 * allowance. An OutlineItem tree is grown from a root made by Create, with AddChild appending and
 * returning each child so deeper levels hang off the returned node. Both factories reject empty
 * titles and turn non-finite coordinates into 0. PageBleed values are always stored in points,
 * because every allowance passes through the private Point helper, which validates it and then
 * scales it by the unit factor.
 */
namespace AlnoTo.Layout;

public sealed class OutlineItem
{
    /// <summary>
    /// Exposed only through Children as a read-only view, so AddChild is the sole way to grow the
    /// tree.
    /// </summary>
    private readonly List<OutlineItem> children = [];
    /// <summary>
    /// A new entry starts expanded until a caller sets IsOpen to false.
    /// </summary>
    private bool isOpen = true;

    /// <summary>
    /// Stores its arguments as given; only Create and AddChild check the title and replace NaN or
    /// infinite coordinates.
    /// </summary>
    public OutlineItem(string title, int pageIndex, double x, double y)
    {
        Title = title;
        PageIndex = pageIndex;
        X = x;
        Y = y;
    }

    public string Title { get; }
    public int PageIndex { get; }
    public double X { get; }
    public double Y { get; }
    public bool IsOpen { get => isOpen; set => isOpen = value; }
    public IReadOnlyList<OutlineItem> Children => children;

    public static OutlineItem Create(string title, int pageIndex, double x = 0, double y = 0)
    {
        if (string.IsNullOrEmpty(title)) throw new ArgumentException("A bookmark title is needed.", nameof(title));
        // A NaN or infinite coordinate becomes 0 rather than an exception, so Create("Intro", 0,
        // double.NaN) targets x = 0.
        return new OutlineItem(title, pageIndex, double.IsFinite(x) ? x : 0, double.IsFinite(y) ? y : 0);
    }

    public OutlineItem AddChild(string title, int pageIndex, double x = 0, double y = 0)
    {
        if (string.IsNullOrEmpty(title)) throw new ArgumentException("A bookmark title is needed.", nameof(title));
        double saneX = double.IsFinite(x) ? x : 0;
        double saneY = double.IsFinite(y) ? y : 0;
        var item = new OutlineItem(title, pageIndex, saneX, saneY);
        // Children keep insertion order, which is the order callers added them.
        children.Add(item);
        return item;
    }
}

public readonly record struct PageBleed
{
    private PageBleed(double top, double right, double bottom, double left)
    {
        Top = top;
        Right = right;
        Bottom = bottom;
        Left = left;
    }

    /// <summary>
    /// The default struct has all four sides at 0, so None.IsNone is true.
    /// </summary>
    public static PageBleed None { get; } = default;
    public double Top { get; }
    public double Right { get; }
    public double Bottom { get; }
    public double Left { get; }
    public bool IsNone => Top == 0 && Right == 0 && Bottom == 0 && Left == 0;

    /// <summary>
    /// Uniform(3) in points gives 3 on every side; a negative, NaN or infinite value throws before
    /// anything is built.
    /// </summary>
    public static PageBleed Uniform(double value, LengthUnit unit = LengthUnit.Points)
    {
        double points = Point(value, unit, nameof(value));
        return new PageBleed(points, points, points, points);
    }

    public static PageBleed Sides(double top, double right, double bottom, double left, LengthUnit unit = LengthUnit.Points)
        => new(Point(top, unit, nameof(top)), Point(right, unit, nameof(right)), Point(bottom, unit, nameof(bottom)), Point(left, unit, nameof(left)));

    private static double Point(double value, LengthUnit unit, string parameter)
    {
        // Validation happens before unit conversion, so the stored values are finite and
        // non-negative if the factor is.
        if (!double.IsFinite(value) || value < 0) throw new ArgumentException("Bleed allowances must be finite and non-negative.", parameter);
        return value * UnitConverter.PointsPer(unit);
    }
}

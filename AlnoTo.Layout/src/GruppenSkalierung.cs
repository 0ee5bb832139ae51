/*
 * Resizes a group of layout objects to a new width and height. Each item moves or changes size on
 * each axis according to its own resize mode. Nested groups are resized recursively with the size
 * computed for them, and the group finally takes the requested size as its frame size.
 */
namespace AlnoTo.Layout;

public readonly record struct GroupResizeBehavior(GroupResizeMode Horizontal, GroupResizeMode Vertical)
{
    public static GroupResizeBehavior Proportional => default;

    public bool IsDefault => Horizontal == GroupResizeMode.Proportional && Vertical == GroupResizeMode.Proportional;
}

public static class GroupResize
{
    private const int MaxResizeDepth = 64;

    public static void Resize(ObjectGroup group, double newWidth, double newHeight)
    {
        ArgumentNullException.ThrowIfNull(group, nameof(group));
        ResizeCore(group, newWidth, newHeight, 0);
    }

    /// <summary>
    /// Measured from the group's origin as the furthest right and bottom edges. An empty group
    /// gives 0 by 0, and negative positions never push it below 0.
    /// </summary>
    public static Size Extent(ObjectGroup group)
    {
        ArgumentNullException.ThrowIfNull(group, nameof(group));
        double width = 0.0;
        double height = 0.0;
        foreach (LayoutObject item in group.Items)
        {
            width = Math.Max(width, item.X + item.FrameSize.Width);
            height = Math.Max(height, item.Y + item.FrameSize.Height);
        }

        return new Size(width, height);
    }

    /// <summary>
    /// Start keeps the position, End shifts it by the change in extent, Center shifts it by half,
    /// and Stretch grows the size, never below 0. Any other mode scales both values. Example:
    /// extent 200 to 300, position 40, size 60 gives 60 and 90. A zero or non-finite old extent
    /// leaves the item unchanged.
    /// </summary>
    public static (double Position, double Size) Axis(GroupResizeMode mode, double position, double size,
        double oldExtent, double newExtent)
    {
        if (!double.IsFinite(newExtent) || newExtent < 0)
        {
            newExtent = 0;
        }

        double delta = newExtent - oldExtent;
        switch (mode)
        {
            case GroupResizeMode.Start:
                return (Math.Max(0, position), size);
            case GroupResizeMode.End:
                return (Math.Max(0, position + delta), size);
            case GroupResizeMode.Center:
                return (Math.Max(0, position + delta / 2), size);
            case GroupResizeMode.Stretch:
                return (Math.Max(0, position), Math.Max(0, size + delta));
            default:
                if (oldExtent <= 0 || !double.IsFinite(oldExtent))
                {
                    return (position, size);
                }

                double factor = newExtent / oldExtent;
                return (Math.Max(0, position * factor), size * factor);
        }
    }

    private static void ResizeCore(ObjectGroup group, double newWidth, double newHeight, int depth)
    {
        // More than 64 nested levels throw.
        if (depth > MaxResizeDepth)
        {
            throw new InvalidOperationException("Gruppen φΦR‹dφΦR‰ φΦR¹berschreitet die unterstφΦR‹tzte Verschachtelungstiefe");
        }

        newWidth = double.IsFinite(newWidth) ? Math.Max(0, newWidth) : 0;
        newHeight = double.IsFinite(newHeight) ? Math.Max(0, newHeight) : 0;
        // The old extent is taken before any item moves, so every item scales against the same
        // base.
        Size oldSize = Extent(group);
        foreach (LayoutObject item in group.Items)
        {
            GroupResizeBehavior behavior = item.GroupResize;
            (double x, double width) = Axis(behavior.Horizontal, item.X, item.FrameSize.Width, oldSize.Width, newWidth);
            (double y, double height) = Axis(behavior.Vertical, item.Y, item.FrameSize.Height, oldSize.Height, newHeight);
            item.X = x;
            item.Y = y;
            if (item is ObjectGroup child)
            {
                // A nested group gets its new size through recursion, which also resizes its own
                // items.
                ResizeCore(child, width, height, depth + 1);
            }
            else
            {
                item.FrameSize = new Size(width, height);
            }
        }

        group.FrameSize = new Size(newWidth, newHeight);
    }
}

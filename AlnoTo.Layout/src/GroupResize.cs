namespace AlnoTo.Layout;

/// <summary>
/// Richtungsbewusste Neugröße einer Gruppe: jedes Kind wird pro Achse mit
/// seinem eigenen <see cref="GroupResizeBehavior"/> behandelt, bevor die
/// Gruppe selbst ihre neue Größe bekommt. Reine Vertrags-/Geometrieschicht,
/// ohne GUI-Abhängigkeit.
/// </summary>
public static class GroupResize
{
    private const int MaxDepth = 64;

    /// <summary>
    /// Setzt die Gruppe auf die neue Breite/Hoehe und passt jedes Kind
    /// gemaess seinem <see cref="LayoutObject.GroupResize"/>-Verhalten an:
    /// <list type="bullet">
    ///   <item><description><see cref="GroupResizeMode.Start"/>: an der
    ///   bisherigen Startkante verankert, unveraendert.</description></item>
    ///   <item><description><see cref="GroupResizeMode.End"/>: an der neuen
    ///   Endkante verankert, unveraendert.</description></item>
    ///   <item><description><see cref="GroupResizeMode.Center"/>: Mitte
    ///   folgt der Gruppenmitte, unveraendert.</description></item>
    ///   <item><description><see cref="GroupResizeMode.Stretch"/>: Startkante
    ///   bleibt, die Groesse waechst um die Aenderung der Gruppe.</description></item>
    ///   <item><description><see cref="GroupResizeMode.Proportional"/>:
    ///   Position und Groesse werden mit der Gruppe skaliert.</description></item>
    /// </list>
    /// Verschachtelte Gruppen werden rekursiv mit ihrer neuen Groesse
    /// behandelt; das eigentliche Neu-Layout erfolgt danach durch die Bühne.
    /// </summary>
    public static void Resize(ObjectGroup group, double newWidth, double newHeight)
    {
        ArgumentNullException.ThrowIfNull(group);
        ResizeCore(group, newWidth, newHeight, 0);
    }

    /// <summary>
    /// Rechnet die Ausdehnung einer Gruppe aus Position und Frame-Abmessung
    /// ihrer Kinder.
    /// </summary>
    public static Size Extent(ObjectGroup group)
    {
        ArgumentNullException.ThrowIfNull(group);

        // The extent starts at the group origin. Children at negative positions do not widen it,
        // and an empty group has extent 0×0.
        double width = 0, height = 0;
        foreach (var item in group.Items)
        {
            width = Math.Max(width, item.X + item.FrameSize.Width);
            height = Math.Max(height, item.Y + item.FrameSize.Height);
        }
        return new Size(width, height);
    }

    /// <summary>
    /// Wendet ein Gruppen-Verhalten auf eine Achse an: liefert (Position,
    /// Groesse) des Kindes bzw. der eigenen Achse gegenueber der alten
    /// Extent (<c>oldExtent</c>) bei neuer Extent (<c>newExtent</c>). Die
    /// Proportional-Achse skaliert das Kind mit der Extent.
    /// </summary>
    public static (double Position, double Size) Axis(
        GroupResizeMode mode,
        double position,
        double size,
        double oldExtent,
        double newExtent)
    {
        // A non-finite or negative target extent is treated as 0.
        if (!double.IsFinite(newExtent) || newExtent < 0) newExtent = 0;
        // Example: extent 100 → 150 and a child at 80 with size 20. End gives position 130, Center
        // 105, Stretch size 70, and Proportional 120 with size 30.
        var delta = newExtent - oldExtent;

        switch (mode)
        {
            case GroupResizeMode.Start:
            {
                var pos = position;
                var length = size;
                // Every mode clamps the position to at least 0, so a child left of or above the
                // group origin is pulled back to it.
                return (Math.Max(0, pos), length);
            }
            case GroupResizeMode.End:
            {
                var pos = position + delta;
                var length = size;
                return (Math.Max(0, pos), length);
            }
            case GroupResizeMode.Center:
            {
                var pos = position + (delta / 2);
                var length = size;
                return (Math.Max(0, pos), length);
            }
            case GroupResizeMode.Stretch:
            {
                var pos = position;
                // Shrinking the group never makes a stretched child's size negative.
                var length = Math.Max(0, size + delta);
                return (Math.Max(0, pos), length);
            }
            default: // Proportional
            {
                // An empty or zero-sized old extent leaves the child unchanged instead of dividing
                // by zero.
                if (oldExtent <= 0 || !double.IsFinite(oldExtent))
                    return (position, size);
                var scale = newExtent / oldExtent;
                return (Math.Max(0, position * scale), size * scale);
            }
        }
    }

    private static void ResizeCore(ObjectGroup group, double newWidth, double newHeight, int depth)
    {
        // Nesting deeper than MaxDepth throws instead of recursing further.
        if (depth > MaxDepth)
            throw new InvalidOperationException(
                "Die Gruppen sind tiefer verschachtelt, als die Groessenaenderung verfolgt.");

        if (!double.IsFinite(newWidth)) newWidth = 0;
        if (!double.IsFinite(newHeight)) newHeight = 0;
        newWidth = Math.Max(0, newWidth);
        newHeight = Math.Max(0, newHeight);

        // The old extent must be read before any child is moved or resized, or later children
        // would scale against already changed values.
        var oldExtent = Extent(group);

        foreach (var item in group.Items)
        {
            var behavior = item.GroupResize;
            var (x, width) = Axis(behavior.Horizontal, item.X, item.FrameSize.Width, oldExtent.Width, newWidth);
            var (y, height) = Axis(behavior.Vertical, item.Y, item.FrameSize.Height, oldExtent.Height, newHeight);
            item.X = x;
            item.Y = y;

            // A nested group gets its new size only through its own recursive call, which sets its
            // FrameSize last.
            if (item is ObjectGroup nestedGroup)
                ResizeCore(nestedGroup, width, height, depth + 1);
            else
                item.FrameSize = new Size(width, height);
        }

        // The group size is set after its children, so it is the requested size even when the
        // children no longer fill it.
        group.FrameSize = new Size(newWidth, newHeight);
    }
}

using System.Collections.Generic;

namespace AlnoTo.Layout;

/// <summary>
/// Marker for the point where a frame or table could not fit all its content into its
/// current area. Mutable by design — set at overflow time and read back by callers.
/// </summary>
public sealed class OverflowMarker
{
    /// <summary>Whether the marker is shown. Defaults to true.</summary>
    public bool Show { get; set; } = true;

    /// <summary>RGB out-of-bounds warning colour. Default is red.</summary>
    public IReadOnlyList<double> Color { get; set; } = new double[] { 1, 0, 0 };

    /// <summary>Side length (in points) of the warning glyph drawn at the overflow point.</summary>
    public double Size { get; set; } = 6;
}

/*
 * Describes a page by its list of layer records, each carrying a name, colour, transparency and
 * flag settings.
 */
namespace AlnoTo.Layout;

public sealed record VisioLayerInfo(string Name)
{
    public string Name { get; init; } = Name;
    public IReadOnlyList<double>? Color { get; init; }
    public double ColorTransparency { get; init; }
    public bool Active { get; init; }
    /// <summary>
    /// Snap and Glue default to true.
    /// </summary>
    public bool Snap { get; init; } = true;
    public bool Glue { get; init; } = true;
}

public sealed class VisioPageInfo
{
    public IList<VisioLayerInfo> Layers { get; } = new List<VisioLayerInfo>();
    public bool IsEmpty => Layers.Count == 0;
}

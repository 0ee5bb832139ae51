namespace AlnoTo.Layout;

/// <summary>
/// A mutable tree node for document structure (tags, attributes, and marked content).
/// </summary>
public sealed class StructureElement
{
    private readonly List<StructureElement> children = new();
    /// <summary>
    /// The tuple element names differ from the public MarkedContent view. Names are not part of the
    /// tuple type, so the list is exposed as is.
    /// </summary>
    private readonly List<(int Page, int Mcid)> marked = new();
    private readonly IList<StructureElement> headers = new List<StructureElement>();

    /// <summary>Creates a node for the requested tag.</summary>
    public StructureElement(StructureTag tag)
    {
        Tag = tag;
    }

    /// <summary>Gets this node's structure tag.</summary>
    public StructureTag Tag { get; }
    public string? AltText { get; set; }
    public string? ActualText { get; set; }
    public string? Language { get; set; }
    public string? Expansion { get; set; }
    public TableScope? Scope { get; set; }
    public int? ColumnSpan { get; set; }
    public int? RowSpan { get; set; }
    /// <summary>
    /// This returns the mutable list itself, so callers add header references directly.
    /// </summary>
    public IList<StructureElement> Headers => headers;
    public string? Id { get; set; }
    public string? EmittedId { get; set; }
    /// <summary>Gets or sets an optional <c>[x y width height]</c> bounding box in points.</summary>
    public double[]? BoundingBox { get; set; }
    /// <summary>Gets or sets an optional namespace URI for this node.</summary>
    public string? NamespaceUri { get; set; }

    /// <summary>Gets a read-only view of child structure nodes.</summary>
    public IReadOnlyList<StructureElement> Children => children;
    /// <summary>Gets a read-only view of marked-content references as <c>(pageIndex, mcid)</c>.</summary>
    public IReadOnlyList<(int PageIndex, int Mcid)> MarkedContent => marked;

    /// <summary>Adds and returns a child node with the specified tag.</summary>
    public StructureElement AddChild(StructureTag tag)
    {
        var child = new StructureElement(tag);
        // Children are added only here, and the child keeps no link back to this node.
        children.Add(child);
        return child;
    }

    /// <summary>Records that this node contains marked-content id <paramref name="mcid"/> on 0-based page <paramref name="pageIndex"/>.</summary>
    public void AddMarkedContent(int pageIndex, int mcid)
    {
        ArgumentOutOfRangeException.ThrowIfNegative(pageIndex);
        ArgumentOutOfRangeException.ThrowIfNegative(mcid);
        // Duplicate pairs are not rejected and are kept in call order.
        marked.Add((pageIndex, mcid));
    }
}

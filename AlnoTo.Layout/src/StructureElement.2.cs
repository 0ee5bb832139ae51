/*
 * Builds a tree of tagged structure nodes. Each node has a tag, optional text and table
 * attributes, its child nodes, and the page and marked-content id pairs that belong to it.
 * AddChild grows the tree, and AddMarkedContent links a node to page content.
 */
namespace AlnoTo.Layout;

/// <summary>
/// Logische Struktur zur getaggten PDF.
/// </summary>
public sealed class StructureElement
{
    private readonly List<StructureElement> _children = [];
    private readonly List<(int PageIndex, int Mcid)> _markedContent = [];

    public StructureElement(StructureTag tag) => Tag = tag;

    public StructureTag Tag { get; }

    /// <summary>Alternativtext.</summary>
    public string? AltText { get; set; }

    /// <summary>Ersatztext.</summary>
    public string? ActualText { get; set; }

    public string? Language { get; set; }

    /// <summary>Abkuerzungsexpansion.</summary>
    public string? Expansion { get; set; }

    public TableScope? Scope { get; set; }
    public int? ColumnSpan { get; set; }
    public int? RowSpan { get; set; }

    /// <summary>Tabellenkoepfe, auf die diese Zelle verweist.</summary>
    public IList<StructureElement> Headers { get; } = [];

    public string? Id { get; set; }

    public string? EmittedId { get; set; }

    public double[]? BoundingBox { get; set; }

    public string? NamespaceUri { get; set; }

    /// <summary>
    /// A read-only view of the children; AddChild is the only way to add one. Headers, in contrast,
    /// is a mutable list.
    /// </summary>
    public IReadOnlyList<StructureElement> Children => _children;

    public IReadOnlyList<(int PageIndex, int Mcid)> MarkedContent => _markedContent;

    /// <summary>
    /// Returns the new child, so callers can go on adding levels below it.
    /// </summary>
    public StructureElement AddChild(StructureTag tag)
    {
        var child = new StructureElement(tag);
        _children.Add(child);
        return child;
    }

    public void AddMarkedContent(int pageIndex, int mcid)
    {
        // Zero is allowed for both values. Duplicate pairs are not checked and are stored again.
        ArgumentOutOfRangeException.ThrowIfNegative(pageIndex);
        ArgumentOutOfRangeException.ThrowIfNegative(mcid);
        _markedContent.Add((pageIndex, mcid));
    }
}

using System.Collections.Generic;

namespace AlnoTo.Layout;

/// <summary>Format-neutral document model that importers produce and exporters consume.</summary>
public sealed record FlowExportDocument(IReadOnlyList<FlowContentItem> Items)
{
    /// <summary>
    /// Set from the constructor argument; a with expression can swap the items while keeping every
    /// other property.
    /// </summary>
    public IReadOnlyList<FlowContentItem> Items { get; init; } = Items;
    /// <summary>
    /// Defaults to an empty list rather than null, so a document built from items alone can be
    /// enumerated without checks; the same holds for Fields.
    /// </summary>
    public IReadOnlyList<FlowSectionRange> Sections { get; init; } = System.Array.Empty<FlowSectionRange>();
    public IReadOnlyList<DocumentField> Fields { get; init; } = System.Array.Empty<DocumentField>();
    public FlowAnnotations? Annotations { get; init; }
    /// <summary>
    /// Null when no metadata was copied; a non-null value can still report IsEmpty when every field
    /// is unset.
    /// </summary>
    public FlowExportMetadata? Metadata { get; init; }
    public string? HeaderText { get; init; }
    public string? FooterText { get; init; }
    public PageSize? PageSize { get; init; }
    /// <summary>Opaque container parts copied from the source container so unmodelled content survives a round trip.</summary>
    public IReadOnlyDictionary<string, System.ReadOnlyMemory<byte>> OriginalParts { get; init; } =
        new Dictionary<string, System.ReadOnlyMemory<byte>>(0, System.StringComparer.Ordinal);
    /// <summary>Container format of <see cref="OriginalParts" />; <c>"ooxml"</c>, <c>"odf"</c> or null when unset.</summary>
    public string? OriginalPartsFormat { get; init; }
    /// <summary>Zero-based page index of each frame anchor element, populated only after a paginated render pass.</summary>
    public IReadOnlyDictionary<string, int>? FramePages { get; init; }
    /// <summary>Zero-based page index of each bookmark target, populated only after a paginated render pass.</summary>
    public IReadOnlyDictionary<string, int>? CrossReferencePages { get; init; }
}

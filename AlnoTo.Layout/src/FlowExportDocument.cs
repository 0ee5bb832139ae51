using AlnoTo.Fonts;

namespace AlnoTo.Layout;

/// <summary>
/// A flow-form rich text document intended for export into other formats.
/// Unlike <see cref="RichDocument"/>, this model contains no positioning or layout information.
/// </summary>
public sealed record FlowExportDocument(IReadOnlyList<FlowContentItem> Items) {
	/// <summary>Body-flow content in document order.</summary>
	public IReadOnlyList<FlowContentItem> Items { get; init; } = Items;

	/// <summary>Optional section boundaries over <see cref="Items"/>. Empty means one implicit section.</summary>
	public IReadOnlyList<FlowSectionRange> Sections { get; init; } = [];

	/// <summary>Field instructions and stored field results.</summary>
	public IReadOnlyList<DocumentField> Fields { get; init; } = [];

	/// <summary>Bookmarks, hyperlink targets, notes, comments and other metadata-like annotations.</summary>
	public FlowAnnotations Annotations { get; init; }

	/// <summary>Package/document metadata that is not body content.</summary>
	public FlowExportMetadata Metadata { get; init; }

	/// <summary>Default header text for every page.</summary>
	public string? HeaderText { get; init; }

	/// <summary>Default footer text for every page.</summary>
	public string? FooterText { get; init; }

	/// <summary>Optional page size.</summary>
	public PageSize? PageSize { get; init; }

	/// <summary>Original package parts (headers, footers, styles, numbering, shapes, etc) for round-trip export.</summary>
	public IReadOnlyDictionary<string, ReadOnlyMemory<byte>> OriginalParts { get; init; } = new Dictionary<string, ReadOnlyMemory<byte>>(StringComparer.Ordinal);

	/// <summary>The format of the original parts (e.g. "docx" or "odt").</summary>
	public string? OriginalPartsFormat { get; init; }

	/// <summary>Render pass output captured before writing flow-form packages: frame/image id to 1-based page number.</summary>
	public IReadOnlyDictionary<string, int> FramePages { get; init; }

	/// <summary>Render pass output captured before writing flow-form packages: reference id to 1-based page number.</summary>
	public IReadOnlyDictionary<string, int> CrossReferencePages { get; init; }
}

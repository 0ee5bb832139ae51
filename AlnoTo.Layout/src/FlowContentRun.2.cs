namespace AlnoTo.Layout;

/// <summary>
/// A run of text with formatting (bold, italic, underline, color, font size).
/// </summary>
public sealed record FlowContentRun(
	string Text,
	bool Bold,
	bool Italic,
	bool Underline,
	IReadOnlyList<double>? Color,
	double FontSize)
{
	/// <summary>
	/// Optional endnote or footnote reference number shown before this run.
	/// </summary>
	public int? FootnoteNumber { get; init; }

	/// <summary>
	/// Optional hyperlink URL represented by this run.
	/// </summary>
	public string? RunLinkUrl { get; init; }

	/// <summary>
	/// Optional HTML link target (e.g. "_blank") copied from the source hyperlink.
	/// </summary>
	public string? LinkTarget { get; init; }

	/// <summary>
	/// Optional bookmark anchor. A non-null value is emitted as an <c>id</c> on HTML spans.
	/// </summary>
	public string? Anchor { get; init; }

	/// <summary>
	/// Optional native language identifier for the run.
	/// </summary>
	public string? Language { get; init; }

	/// <summary>
	/// Optional background highlight color.
	/// </summary>
	public IReadOnlyList<double>? HighlightColor { get; init; }

	/// <summary>
	/// Optional target bookmark name for a local cross-reference hyperlink.
	/// </summary>
	public string? CrossReferenceName { get; init; }

	/// <summary>
	/// Whether the run has strikethrough formatting.
	/// </summary>
	public bool Strikethrough { get; init; }

	/// <summary>
	/// Vertical text offset in points (positive = superscript, negative = subscript).
	/// 0 = normal baseline.
	/// </summary>
	public double Rise { get; init; }

	/// <summary>
	/// Optional font name/family for this run.
	/// </summary>
	public string? FontName { get; init; }
}

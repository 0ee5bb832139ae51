namespace AlnoTo.Layout;

/// <summary>
/// Per-slide metadata. Generic across renderers — output backends project
/// these fields onto the format their engine understands.
/// </summary>
public sealed class PptxSlideInfo
{
	/// <summary>Plain-text speaker notes; <c>null</c> when no notes exist.</summary>
	public string? Notes { get; set; }

	/// <summary>True when the slide is hidden in slideshow mode.</summary>
	public bool Hidden { get; set; }

	/// <summary>Transition XML body, or <c>null</c> for none.</summary>
	public string? TransitionXml { get; set; }

	/// <summary>Timing / animation XML body, or <c>null</c> for none.</summary>
	public string? TimingXml { get; set; }

	/// <summary>Background fill colour as hex, or <c>null</c> when none is set.</summary>
	public string? BackgroundFillHex { get; set; }

	/// <summary>Comments posted on this slide. Empty when there are none.</summary>
	public IList<PptxSlideComment> Comments => comments;
	/// <summary>
	/// The list is created once per instance and exposed without a setter, so callers change its
	/// contents but never replace it. IsEmpty reads its count, so adding any comment makes the info
	/// non-empty.
	/// </summary>
	private readonly IList<PptxSlideComment> comments = new List<PptxSlideComment>();

	/// <summary>
	/// 0-based index of the slide layout the slide uses; <c>0</c> by default.
	/// </summary>
	public int LayoutIndex { get; set; }

	/// <summary>True when no field has been populated.</summary>
	public bool IsEmpty => Notes == null && !Hidden && TransitionXml == null && TimingXml == null && BackgroundFillHex == null && Comments.Count == 0 && LayoutIndex == 0;
}

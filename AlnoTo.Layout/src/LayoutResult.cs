using System;
using System.Collections.Generic;
using System.Linq;

namespace AlnoTo.Layout;

/// <summary>
/// Outcome of laying an object into a frame.
/// </summary>
/// <param name="PlacedSize">The object's placed size.</param>
/// <param name="NeededSize">The size the object needed; it can exceed the frame.</param>
/// <param name="Remainder">The remaining content that did not fit, or null.</param>
public sealed record LayoutResult(Size PlacedSize, Size NeededSize, LayoutObject? Remainder = null);

/// <summary>One laid-out object.</summary>
/// <param name="Object">The laid-out object.</param>
/// <param name="PageIndex">Zero-based index of the page.</param>
/// <param name="NeededSize">Size the object reported it needs.</param>
/// <param name="OverflowHeight">How far the object runs past its frame's height.</param>
/// <param name="Fits"><c>true</c> when the object fits its frame.</param>
public sealed record OverflowEntry(
	LayoutObject Object,
	int PageIndex,
	Size NeededSize,
	double OverflowHeight,
	bool Fits);

/// <summary>Checkable overflow output of a layout pass.</summary>
public sealed class LayoutReport
{
	private readonly IReadOnlyList<OverflowEntry> _overflows;

	/// <param name="overflows">Per-object fit information, in the caller's pass order.</param>
	public LayoutReport(IReadOnlyList<OverflowEntry> overflows)
	{
		ArgumentNullException.ThrowIfNull(overflows);
		// The list is kept as given, not copied, and Overflows returns the same instance. Later
		// changes to a mutable list passed here show through the report.
		_overflows = overflows;
	}

	/// <summary>Per-object fit/overflow information, in the order supplied.</summary>
	public IReadOnlyList<OverflowEntry> Overflows => _overflows;

	/// <summary><c>true</c> when any reported entry does not fit its frame.</summary>
	public bool HasOverflow => Overflows.Any(e => !e.Fits);
}

using ColorSpace;

namespace AlnoTo.Imaging.Bearbeitung;

/// <summary>
/// A mask built of other masks; its coverage is the combined coverage of its
/// members as <see cref="PhotoMasks"/> computes it.
/// </summary>
public sealed record MaskGroup : PhotoMask
{
	private readonly IReadOnlyList<PhotoMask> masks;

	/// <summary>
	/// Initializes a new instance of the <see cref="MaskGroup"/> class.
	/// </summary>
	/// <param name="masks">The masks, in order.</param>
	/// <exception cref="ArgumentNullException">The list or a member is null.</exception>
	public MaskGroup(IReadOnlyList<PhotoMask> masks)
	{
		ArgumentNullException.ThrowIfNull(masks);
		foreach (PhotoMask m in masks)
		{
			// A null member fails with the parameter name of the whole list, so the error does not
			// say which position was null.
			ArgumentNullException.ThrowIfNull(m, nameof(masks));
		}

		// ToArray takes a snapshot, so later changes to the caller's list do not reach the group;
		// the order of the masks is kept.
		this.masks = new ReadOnlyArrayWrapper<PhotoMask>(masks.ToArray());
	}

	/// <summary>
	/// Gets the masks, in order.
	/// </summary>
	public IReadOnlyList<PhotoMask> Masks
	{
		get
		{
			return this.masks;
		}
	}

	private protected override double ComputeCoverage(double x, double y, double importance)
	{
		return PhotoMasks.CoverageAt(this.Masks, x, y, importance);
	}

	private protected override double SampleCoverage(LabImage image, int width, int height)
	{
		return PhotoMasks.ComputeGridCoverage(this.Masks, image, width, height);
	}
}

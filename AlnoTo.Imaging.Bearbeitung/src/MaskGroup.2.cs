/*
 * Groups several masks into one mask: the constructor rejects a null list or a null member and
 * keeps its own read-only copy, and both coverage lookups hand that copy to the PhotoMasks
 * helpers.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace AlnoTo.Imaging.Bearbeitung;

/// <summary>
/// A group of areas whose coverage is combined from its member masks.
/// </summary>
public sealed record MaskGroup : PhotoMask
{
    public MaskGroup(IReadOnlyList<PhotoMask> masks)
    {
        ArgumentNullException.ThrowIfNull(masks);
        foreach (var mask in masks)
        {
            ArgumentNullException.ThrowIfNull(mask, nameof(masks));
        }

        // The spread copies the members into a new array, so later changes to the caller's list do
        // not alter the group.
        Masks = new System.Collections.ObjectModel.ReadOnlyCollection<PhotoMask>([.. masks]);
    }

    public IReadOnlyList<PhotoMask> Masks { get; }

    private protected override double ShapeCoverage(double u, double v, double aspectRatio) =>
        PhotoMasks.CoverageAt(Masks, u, v, aspectRatio);

    private protected override double ShapeCoverageIn(MaskRenderContext context, int x, int y) =>
        PhotoMasks.CoverageIn(Masks, context, x, y);
}

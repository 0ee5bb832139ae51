namespace AlnoTo.Pdf.Rendering;

/// <summary>A soft-mask description for one graphics-state snapshot. The <see cref="MaskList"/> is the
/// display list rendered to obtain the mask's coverage or luminosity pattern.</summary>
/// <param name="maskList">The display list for the mask content.</param>
/// <param name="luminosity"><c>true</c> when the mask uses luminosity; <c>false</c> for alpha.</param>
public sealed class DisplaySoftMask(DisplayList maskList, bool luminosity)
{
    /// <summary>The recorded display list for the mask's content.</summary>
    public DisplayList MaskList { get; } = maskList;

    /// <summary>Whether the mask uses luminosity (<c>true</c>) or alpha (<c>false</c>).</summary>
    public bool Luminosity { get; } = luminosity;
}

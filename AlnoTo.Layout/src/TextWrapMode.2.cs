using AlnoTo.Grafik;

namespace AlnoTo.Layout;

/// <summary>
/// How placed-object floats shrink the wrap region of an overlapping
/// text frame. <see cref="None"/>
/// disables wrap for the placed object entirely (text treats the
/// object as a non-obstacle); <see cref="BoundingBox"/> applies the
/// float's bounding-box inset; <see cref="JumpBelow"/> wraps above &amp; below only —
/// text continues at full width after the float's vertical band
/// (captions, margin images, pull-out boxes); <see cref="Contour"/>
/// follows the float's outline.
/// </summary>
public enum TextWrapMode
{
    /// <summary>
    /// None is zero, so an unset TextWrapMode leaves the placed object a non-obstacle to text.
    /// </summary>
    None,
    BoundingBox,
    JumpBelow,
    Contour,
}

using AlnoTo.Pdf.Content;
using AlnoTo.Pdf.Objects;

namespace AlnoTo.Pdf.Appearances
{
    /// <summary>
    /// Describes the geometry and style of a checkbox or radio button's on-state appearance.
    /// </summary>
    /// <param name="Width">The width of the field's rectangle, in unscaled text-space units.</param>
    /// <param name="Height">The height of the field's rectangle.</param>
    /// <param name="Radio">Whether the button is a radio button (circle glyph) rather than a checkbox (check-mark glyph).</param>
    /// <param name="BackgroundColor">An empty colour suppresses the background fill.</param>
    /// <param name="BorderColor">An empty colour or non-positive width suppresses the border.</param>
    public readonly record struct ButtonAppearanceRequest(
        double Width, double Height, bool Radio, AppearanceColor BackgroundColor, AppearanceColor BorderColor, double BorderWidth);
}

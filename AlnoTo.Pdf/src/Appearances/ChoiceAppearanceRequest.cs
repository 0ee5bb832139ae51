using System.Collections.Generic;

using AlnoTo.Fonts;

namespace AlnoTo.Pdf.Appearances
{
    /// <summary>
    /// Describes the geometry, style, and selection state of a list box or combo box's normal appearance.
    /// </summary>
    /// <param name="Options">The options to draw, as the text to display.</param>
    /// <param name="SelectedIndex">The drawn option's zero-based position in <see cref="Options"/>, or
    /// <c>-1</c> when none is selected.</param>
    /// <param name="Width">The width of the field's rectangle, in unscaled text-space units.</param>
    /// <param name="Height">The height of the field's rectangle.</param>
    /// <param name="FontSize">The requested point size, or any value <c>&lt;= 0</c> for the default size.</param>
    /// <param name="TextColor">The colour of the option text.</param>
    /// <param name="BackgroundColor">An empty colour suppresses the background fill.</param>
    /// <param name="BorderColor">An empty colour or non-positive width suppresses the border.</param>
    public readonly record struct ChoiceAppearanceRequest(
        IReadOnlyList<string> Options,
        int SelectedIndex,
        double Width,
        double Height,
        double FontSize,
        AppearanceColor TextColor,
        AppearanceColor BackgroundColor,
        AppearanceColor BorderColor,
        double BorderWidth);
}

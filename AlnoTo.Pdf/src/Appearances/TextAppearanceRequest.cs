namespace AlnoTo.Pdf.Appearances
{
    /// <summary>
    /// Inputs for a text field widget appearance (ISO 32000-1: 12.7.3.3 "Variable text").
    /// </summary>
    /// <param name="Text">The <see cref="TextAppearanceRequest.Text"/> value.</param>
    /// <param name="Width">The <see cref="TextAppearanceRequest.Width"/> value.</param>
    /// <param name="Height">The <see cref="TextAppearanceRequest.Height"/> value.</param>
    /// <param name="FontSize">The <see cref="TextAppearanceRequest.FontSize"/> value.</param>
    /// <param name="TextColor">The <see cref="TextAppearanceRequest.TextColor"/> value.</param>
    /// <param name="Quadding">The <see cref="TextAppearanceRequest.Quadding"/> value.</param>
    /// <param name="Multiline">Whether the Multiline field attribute is set.</param>
    /// <param name="Comb">Whether the Comb flag is set (a fixed cell per Maximum Length character).</param>
    /// <param name="MaxLength">The value length bound.</param>
    /// <param name="BackgroundColor">Optional /MK background fill.</param>
    /// <param name="BorderColor">Optional /MK border colour.</param>
    /// <param name="BorderWidth">The /BS border width in points.</param>
    public readonly record struct TextAppearanceRequest(
        string Text,
        double Width,
        double Height,
        double FontSize,
        AppearanceColor TextColor,
        int Quadding,
        bool Multiline,
        bool Comb,
        int? MaxLength,
        AppearanceColor? BackgroundColor,
        AppearanceColor? BorderColor,
        double BorderWidth);
}

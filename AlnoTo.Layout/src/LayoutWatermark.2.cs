namespace AlnoTo.Layout
{
    /// <summary>
    /// Wasserzeichen/Entwurfs-Aufdruck einer Seite.
    /// </summary>
    public sealed record LayoutWatermark(
        string Text,
        double FontSize = 48,
        double Opacity = 0.3,
        double RotationDegrees = 45,
        double Gray = 0.5);
}

namespace AlnoTo.Fonts
{
    /// <summary>A point of a UFO glyph contour.</summary>
    public sealed record UfoPoint(double X, double Y, UfoPointType Type, bool Smooth);
}

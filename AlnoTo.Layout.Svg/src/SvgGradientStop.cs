namespace AlnoTo.Layout.Svg
{
    /// <summary>
    /// Ein Farbanschlag eines SVG-Verlaufs. <paramref name="Opacity"/> ist die
    /// <c>stop-opacity</c> (0..1), <b>ungemischt</b>.
    /// </summary>
    public sealed record SvgGradientStop(double Offset, double Red, double Green, double Blue, double Opacity);
}

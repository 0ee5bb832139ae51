using System.Collections.Generic;

namespace AlnoTo.Layout
{
    /// <summary>
    /// Ein Farbpunkt des Winkelverlaufs (<see cref="ConicGradient"/>): Position und Farbe.
    /// </summary>
    public sealed record ConicColorStop(double Position, IReadOnlyList<double> Rgb);
}

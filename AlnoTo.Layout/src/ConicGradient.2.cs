using System.Collections.Generic;

namespace AlnoTo.Layout
{
    /// <summary>
    /// Winkelverlauf: Farbe wechselt über den Winkel um einen Mittelpunkt, ab einem
    /// Startwinkel, entlang der Farbpunkte.
    /// </summary>
    public sealed record ConicGradient(
        double CenterX,
        double CenterY,
        double FromAngleDeg,
        IReadOnlyList<ConicColorStop> Stops);
}

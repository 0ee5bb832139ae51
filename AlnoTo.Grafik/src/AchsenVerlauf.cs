/*
 * Holds an immutable description of an axial gradient: its start and end points, the colour stops
 * and the two extension flags. Verlauf.Achse validates the coordinates and normalises the stops
 * before it calls the internal constructor.
 */
using System.Collections.Generic;

namespace AlnoTo.Grafik;

/// <summary>
/// Axialer Farbverlauf zwischen zwei Punkten.
/// </summary>
/// <remarks>
/// Erstellen Sie Instanzen ueber <see cref="Verlauf.Achse"/>.
/// </remarks>
public sealed class AchsenVerlauf : Verlauf
{
    internal AchsenVerlauf(double x0, double y0, double x1, double y1, Farbraum farbraum, ColorStop[] stops, bool erweiterungAnfang, bool erweiterungEnde)
        : base(farbraum)
    {
        X0 = x0;
        Y0 = y0;
        X1 = x1;
        Y1 = y1;
        // Stores the array reference itself; Achse passes in a new array built by
        // NormalisiereStopps.
        Stopps = stops;
        ErweiterungAnfang = erweiterungAnfang;
        ErweiterungEnde = erweiterungEnde;
    }

    public double X0 { get; }
    public double Y0 { get; }
    public double X1 { get; }
    public double Y1 { get; }
    public IReadOnlyList<ColorStop> Stopps { get; }
    public bool ErweiterungAnfang { get; }
    public bool ErweiterungEnde { get; }
}

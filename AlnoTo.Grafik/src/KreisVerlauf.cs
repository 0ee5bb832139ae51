/*
 * Holds an immutable description of a radial gradient between a start circle and an end circle,
 * with colour stops and the two extension flags. Verlauf.Kreis rejects non-finite values and
 * negative radii and normalises the stops before it calls the internal constructor.
 */
using System.Collections.Generic;

namespace AlnoTo.Grafik;

/// <summary>
/// Radialer Farbverlauf zwischen zwei Kreisen.
/// </summary>
/// <remarks>
/// Erstellen Sie Instanzen ueber <see cref="Verlauf.Kreis"/>.
/// </remarks>
public sealed class KreisVerlauf : Verlauf
{
    internal KreisVerlauf(double x0, double y0, double r0, double x1, double y1, double r1, Farbraum farbraum, ColorStop[] stops, bool erweiterungAnfang, bool erweiterungEnde)
        : base(farbraum)
    {
        X0 = x0;
        Y0 = y0;
        R0 = r0;
        X1 = x1;
        Y1 = y1;
        R1 = r1;
        // Keeps the array passed in by Kreis without copying it.
        Stopps = stops;
        ErweiterungAnfang = erweiterungAnfang;
        ErweiterungEnde = erweiterungEnde;
    }

    public double X0 { get; }
    public double Y0 { get; }
    public double R0 { get; }
    public double X1 { get; }
    public double Y1 { get; }
    public double R1 { get; }
    public IReadOnlyList<ColorStop> Stopps { get; }
    public bool ErweiterungAnfang { get; }
    public bool ErweiterungEnde { get; }
}

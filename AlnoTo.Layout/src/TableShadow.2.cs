namespace AlnoTo.Layout;

using System;
using System.Collections.Generic;

/// <summary>
/// Tabellenschatten: versetzte, halbtransparente Flaeche unter der Tabelle.
/// Ungueltige Werte fallen auf sichere Vorgaben zurueck.
/// </summary>
public sealed record TableShadow
{
    public TableShadow(
        double offsetX = 3.0,
        double offsetY = -3.0,
        IReadOnlyList<double>? color = null,
        double opacity = 0.35,
        double blur = 0.0)
    {
        // A non-finite offset becomes 0, not the default 3 or -3.
        OffsetX = double.IsFinite(offsetX) ? offsetX : 0.0;
        OffsetY = double.IsFinite(offsetY) ? offsetY : 0.0;
        Color = color ?? new[] { 0.5 };
        // Non-finite opacity takes the default 0.35. Finite values are clamped, so 1.4 becomes 1.0
        // and -0.2 becomes 0.
        Opacity = double.IsFinite(opacity) ? Math.Clamp(opacity, 0.0, 1.0) : 0.35;
        // Zero, negative and non-finite blur all mean no blur.
        Blur = double.IsFinite(blur) && blur > 0 ? blur : 0.0;
    }

    /// <summary>Horizontaler Schattenversatz in PDF-Koordinaten (positiv = nach rechts).</summary>
    public double OffsetX { get; }
    /// <summary>Vertikaler Schattenversatz (negativ = nach unten, PDF-Y-Achse unten).</summary>
    public double OffsetY { get; }
    /// <summary>Schattenfarbe als Farbkomponenten.</summary>
    public IReadOnlyList<double> Color { get; }
    /// <summary>Deckkraft zwischen 0 und 1.</summary>
    public double Opacity { get; }
    /// <summary>Weichzeichnung; 0 = keine.</summary>
    public double Blur { get; }
}

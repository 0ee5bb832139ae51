/*
 * Immutable record holding an object's bevel-and-emboss settings, whose constructor normalizes
 * each numeric input instead of storing it raw. Non-finite or non-positive values fall back to
 * zero or to a default. Omitted colors become one-component lists: 1.0 for the highlight and 0.0
 * for the shadow.
 */
using System;
using System.Collections.Generic;
using AlnoTo.Fonts;
using AlnoTo.Grafik;
using AlnoTo.Imaging;
using AlnoTo.Layout;
using AlnoTo.Text;

namespace AlnoTo.Layout;

/// <summary>
/// Abgeflachte-Kante-und-Relief-Effekt eines Objekts — Farben sind
/// Komponentenlisten.
/// </summary>
public sealed record BevelEmbossEffect
{
    public BevelEmbossEffect(double depth = 2, double angle = 135, IReadOnlyList<double>? highlightColor = null, IReadOnlyList<double>? shadowColor = null, double opacity = 0.6, double blur = 3)
    {
        // NaN, infinity, zero and negative depths all yield 0, so a depth of -2 becomes 0.
        Depth = double.IsFinite(depth) && depth > 0 ? depth : 0;
        Angle = double.IsFinite(angle) ? angle : 135;
        HighlightColor = highlightColor ?? [1.0];
        ShadowColor = shadowColor ?? [0.0];
        // Finite opacity is clamped into 0..1 (1.5 becomes 1), while NaN falls back to 0.6.
        Opacity = double.IsFinite(opacity) ? Math.Clamp(opacity, 0.0, 1.0) : 0.6;
        Blur = double.IsFinite(blur) && blur > 0 ? blur : 0;
    }

    /// <summary>Tiefe des Effekts.</summary>
    public double Depth { get; }

    /// <summary>Richtungswinkel.</summary>
    public double Angle { get; }

    /// <summary>Hochlicht-Farbe.</summary>
    public IReadOnlyList<double> HighlightColor { get; }

    /// <summary>Schattierungs-Farbe.</summary>
    public IReadOnlyList<double> ShadowColor { get; }

    /// <summary>Deckkraft des Effekts.</summary>
    public double Opacity { get; }

    /// <summary>Weichzeichnungsradius.</summary>
    public double Blur { get; }
}

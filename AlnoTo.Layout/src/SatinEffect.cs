/*
 * Immutable record for a satin effect's offset, color, opacity and blur, whose constructor
 * replaces non-finite numbers with fallbacks and clamps opacity.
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
/// Satin-Effekt eines Objekts.
/// </summary>
public sealed record SatinEffect
{
    public SatinEffect(double offsetX = 6, double offsetY = -6, IReadOnlyList<double>? color = null, double opacity = 0.4, double blur = 6)
    {
        // Non-finite offsets become 0, not the defaults 6 and -6.
        OffsetX = double.IsFinite(offsetX) ? offsetX : 0;
        OffsetY = double.IsFinite(offsetY) ? offsetY : 0;
        // A null color becomes the one-component list 0.0.
        Color = color ?? [0.0];
        Opacity = double.IsFinite(opacity) ? Math.Clamp(opacity, 0.0, 1.0) : 0.4;
        // Blur must be finite and positive, otherwise it is 0, so -1 yields 0.
        Blur = double.IsFinite(blur) && blur > 0 ? blur : 0;
    }

    /// <summary>Horizontaler Versatz.</summary>
    public double OffsetX { get; }

    /// <summary>Vertikaler Versatz.</summary>
    public double OffsetY { get; }

    /// <summary>Farbe des Effekts.</summary>
    public IReadOnlyList<double> Color { get; }

    /// <summary>Deckkraft dieses Effekts.</summary>
    public double Opacity { get; }

    /// <summary>Weichzeichnungsradius.</summary>
    public double Blur { get; }
}

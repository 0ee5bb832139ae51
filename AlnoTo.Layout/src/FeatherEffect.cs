using System;
using AlnoTo.Fonts;
using AlnoTo.Grafik;
using AlnoTo.Imaging;
using AlnoTo.Layout;
using AlnoTo.Text;

namespace AlnoTo.Layout;

/// <summary>
/// Federn-Effekt eines Objekts: eine Verlaufsweite aus Radius und
/// Schrittanzahl — ein nicht positiver Radius ergibt 0.
/// </summary>
public sealed record FeatherEffect
{
    public FeatherEffect(double radius = 6, int steps = 24)
    {
        Radius = double.IsFinite(radius) && radius > 0 ? radius : 0;
        // Out-of-range step counts are clamped rather than rejected. For example, 1 gives 2 and
        // 100 gives 64.
        Steps = Math.Clamp(steps, 2, 64);
    }

    /// <summary>Verlaufsweite.</summary>
    public double Radius { get; }

    /// <summary>Schrittanzahl für die Approximation des Verlaufsbandes (2 bis 64).</summary>
    public int Steps { get; }
}

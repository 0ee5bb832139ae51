namespace AlnoTo.Layout;

/// <summary>Ein Leuchteffekt (innen oder außen) mit Farbe, Deckkraft und Radius. Immutable.</summary>
public sealed record GlowEffect
{
    public GlowEffect(
        bool inner = false, IReadOnlyList<double>? color = null,
        double opacity = 0.6, double radius = 6.0)
    {
        Inner = inner;
        Color = color ?? [1d];
        // Non-finite opacity falls back to 0.6. Finite values are clamped to [0, 1].
        Opacity = double.IsFinite(opacity) ? Math.Clamp(opacity, 0, 1) : 0.6;
        // Negative, zero or non-finite radius becomes 0.
        Radius = double.IsFinite(radius) && radius > 0 ? radius : 0;
    }

    /// <summary>Leuchten nach innen statt nach außen.</summary>
    public bool Inner { get; }
    /// <summary>Farbkomponenten; Standard ist <c>[1]</c>.</summary>
    public IReadOnlyList<double> Color { get; }
    /// <summary>Einzelton-Alpha.</summary>
    public double Opacity { get; }
    /// <summary>Weichzeichnungsradius.</summary>
    public double Radius { get; }
}

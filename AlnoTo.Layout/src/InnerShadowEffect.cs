namespace AlnoTo.Layout;

/// <summary>Ein innerer Schatten mit Versatz, Farbe, Deckkraft und Weichzeichnung. Immutable.</summary>
public sealed record InnerShadowEffect
{
    public InnerShadowEffect(
        double offsetX = 3.0, double offsetY = -3.0, IReadOnlyList<double>? color = null,
        double opacity = 0.5, double blur = 4.0)
    {
        OffsetX = double.IsFinite(offsetX) ? offsetX : 0;
        OffsetY = double.IsFinite(offsetY) ? offsetY : 0;
        Color = color ?? [0d];
        // NaN or infinite opacity falls back to 0.5, even for +infinity. Finite values are
        // clamped, so 1.4 becomes 1.
        Opacity = double.IsFinite(opacity) ? Math.Clamp(opacity, 0, 1) : 0.5;
        // Negative, zero or non-finite blur becomes 0.
        Blur = double.IsFinite(blur) && blur > 0 ? blur : 0;
    }

    /// <summary>Horizontaler Versatz; nicht endliche Werte werden 0.</summary>
    public double OffsetX { get; }
    /// <summary>Vertikaler Versatz; nicht endliche Werte werden 0.</summary>
    public double OffsetY { get; }
    /// <summary>Farbkomponenten; Standard ist <c>[0]</c>.</summary>
    public IReadOnlyList<double> Color { get; }
    /// <summary>Einzelton-Alpha.</summary>
    public double Opacity { get; }
    /// <summary>Weichzeichnungsradius.</summary>
    public double Blur { get; }
}

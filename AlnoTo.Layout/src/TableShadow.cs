namespace AlnoTo.Layout;

/// <summary>
/// Schlagschatten einer platzierten Tabelle: Versatz, Farbe, Deckkraft und Unschärfe.
/// </summary>
public sealed record TableShadow
{
    /// <summary>Horizontaler Schatten-Versatz (Punkt).</summary>
    public double OffsetX { get; }
    /// <summary>Vertikaler Schatten-Versatz (Punkt).</summary>
    public double OffsetY { get; }

    /// <summary>Schattenfarbe als Farbkomponenten; Vorgabe ist Grau 0,5.</summary>
    public IReadOnlyList<double> Color { get; }

    /// <summary>Deckkraft 0–1.</summary>
    public double Opacity { get; }

    /// <summary>Unschärfe; 0 = scharfer Schatten.</summary>
    public double Blur { get; }

    public TableShadow(
        double offsetX = 3.0, double offsetY = -3.0,
        IReadOnlyList<double>? color = null,
        double opacity = 0.35,
        double blur = 0.0)
    {
        // Non-finite offsets become 0, not the defaults. Non-finite opacity falls back to 0.35,
        // and 1.4 clamps to 1. Negative or NaN blur becomes 0.
        OffsetX = double.IsFinite(offsetX) ? offsetX : 0.0;
        OffsetY = double.IsFinite(offsetY) ? offsetY : 0.0;
        Color = color ?? new double[] { 0.5 };
        Opacity = double.IsFinite(opacity) ? Math.Clamp(opacity, 0.0, 1.0) : 0.35;
        Blur = double.IsFinite(blur) && blur > 0 ? blur : 0.0;
    }
}

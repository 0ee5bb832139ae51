namespace AlnoTo.Layout.Svg;

/// <summary>Represents one deterministic SVG gradient stop.</summary>
public sealed record SvgGradientStop(double Offset, double Red, double Green, double Blue, double Opacity);

namespace AlnoTo.Layout.Pdf.Prepress;

/// <summary>Eine Linie einer Druckmarke, gegeben anfangs- und endpunktweise.</summary>
public readonly record struct MarkLine(double X1, double Y1, double X2, double Y2);

/// <summary>Ein Kreis einer Druckmarke, gegeben durch Mittelpunkt und Radius.</summary>
/// <param name="CenterX">Die Mittelpunktskoordinate <c>X</c>.</param>
/// <param name="CenterY">Die Mittelpunktskoordinate <c>Y</c>.</param>
/// <param name="Radius">Der Radius.</param>
public readonly record struct MarkCircle(double CenterX, double CenterY, double Radius);
